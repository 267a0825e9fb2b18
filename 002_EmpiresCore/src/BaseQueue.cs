using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Empires.Core.Crypto;
using Empires.Core.Serialization;
using Empires.Utils.Collections;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    /// <summary>
    /// Base queue.  This contains Items that represent stuff an empire has queued up.
    /// </summary>
    /// <typeparam name="T">The kind of <seealso cref="NamedResource{T}" /> this queue modifies, impacting empire</typeparam>
    public abstract class BaseQueue<T> : IDeserializable, ISerializable, IHashable where T : NamedResource<T>, IQueueable
    {
        /// <summary>
        ///     UnitsAvailable is the amount of things available to progress towards this queue
        ///     This may depend upon resources, so ensure your totals divide by a per-turn rate
        ///     300 hammers per turn, distributed between various Items on the queue, would be the UnitsAvailable method
        ///     returning 300.
        ///     Inside BaseQueue.Process, this is called to determine the modifier to item.UnitsRemaining
        /// </summary>
        /// <returns>System.Int32.</returns>
        [Pure]
        public abstract double UnitsAvailable();

        /// <summary>
        /// Returns the empire that owns this queue
        /// </summary>
        /// <returns>Empire.</returns>
        [Pure]
        public abstract Empire Owner { get; }

        /// <summary>
        /// Returns the required resources of an item to the empire
        /// </summary>
        /// <param name="item">The item.</param>
        protected abstract void ReturnRequired([NotNull] Item item);

        /// <summary>
        /// Removes the required resources of an item from the empire
        /// </summary>
        /// <param name="item">The item.</param>
        protected abstract void UseRequired([NotNull] Item item);

        /// <summary>
        /// What to do when an item is finished and moved to the realm of reality.
        /// </summary>
        /// <param name="item">The item.</param>
        protected abstract void Perform([NotNull] Item item);

        /// <summary>
        /// Units already counted as done when an item is created; the Item constructor subtracts
        /// this from the starting cost.
        /// </summary>
        [Pure]
        protected abstract int InitialAmount([NotNull] Item item);

        /// <summary>
        /// Returns a bunch of functions; if any of them returns true for a given object, that object is not allowed.
        /// For example, return fn = city => !city.HasWaterfront
        /// will prevent those cities from building a navy in the Build queue
        /// </summary>
        /// <value>An array of functions with argument thing type T of this queue (So a city queue would define functions with arguement City),
        /// that tests for disallowing that item to be added to the queue</value>
        [Pure]
        [NotNull]
        protected abstract Func<T, bool>[] CanAddFunctions();

        #region Properties (Public)

        /// <summary>
        /// Returns a readonly interface to our items on the queue
        /// </summary>
        [Pure]
        public IReadOnlyList<Item> Items { [CanBeNull] get { return this.items; } }

        /// <summary>
        /// Returns the amount of items on this queue.
        /// </summary>
        [Pure]
        public int Count
        {
            get { return this.items.Count; }
        }


        /// <summary>
        /// Clears all items, optionally returning their resources
        /// </summary>
        /// <param name="returnResources">if set to <c>true</c> [return resources].</param>
        public void Clear(bool returnResources = true)
        {
            // ToList takes a copy first because removing items while enumerating the live list
            // would throw.
            this.items.ToList().ForEach(item => this.RemoveItemAssumingExists(item, returnResources));
        }

        #endregion Properties (Public)

        #region Methods (Item)

        /// <summary>
        /// Return the amount of turns remaining to process an item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>Number of turns.</returns>
        [Pure]
        public int TurnsRemaining([NotNull] Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null, "item");

            double unitsAvailable = this.UnitsAvailable();

            int retVal;
            // With no production the item never finishes, so the maximum int stands for "never".
            if (unitsAvailable <= 0)
            {
                retVal = Int32.MaxValue;
            }
            else
            {
                // Example: 250 units remaining at 100 per turn gives ceil(2.5) = 3 turns; overflow
                // is not included.
                retVal = (int)Math.Ceiling(item.UnitsRemaining / unitsAvailable);
            }
            return retVal;
        }

        /// <summary>
        /// Adds an item to the queue, given a name.
        /// If the type is not found, an <see cref="EmpiresException" /> is thrown.
        /// </summary>
        /// <param name="type">Type to instantiate and add.</param>
        /// <returns>An instance of <see cref="Item" />.</returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        public Item AddItem([NotNull] T type)
        {
            Contract.Requires<ArgumentNullException>(type != null, "type");
            if (!this.CanAdd(type))
            {
                throw new EmpiresException("Unable to add " + type.Name + ".");
            }

            // Ids grow from the highest one, so they stay unique within the queue after reordering.
            int id = this.items.Count == 0 ? 1 : this.items.Max(i => i.Id) + 1;
            var item = new Item(this, id, type, type.UnitsRequired(this.Owner));
            this.items.Add(item);

            // Resources are taken only after the item is on the list, so a throwing UseRequired
            // leaves the item queued.
            this.UseRequired(item);

            return item;
        }

        /// <summary>
        /// Removes an item from the queue, asking it to return its resources.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="BaseQueue{T}.InvalidItem"></exception>
        public void RemoveItem([NotNull] Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null, "item");
            if (this.items.Contains(item))
            {
                this.RemoveItemAssumingExists(item);
            }
            else
            {
                throw new InvalidItem(item);
            }
        }

        /// <summary>
        /// Returns the item, given an id
        /// </summary>
        /// <param name="id">The id of the item to retrieve.</param>
        /// <returns>Returns the item on the queue with a matching id, if found; otherwise null.</returns>
        [Pure]
        public Item Get(int id)
        {
            return this.items.Find(item => item.Id == id);
        }

        /// <summary>
        /// Returns the item, given an instance.
        /// </summary>
        /// <param name="type">Type to attempt to find on the queue.</param>
        /// <returns>Returns the item on the queue with a matching type, if found; otherwise null.</returns>
        [Pure]
        public Item Get([NotNull] T type)
        {
            return this.items.Find(item => item.Type == type);
        }

        /// <summary>
        /// Determines whether the queue contains the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>System.Boolean.</returns>
        [Pure]
        public bool Contains([NotNull] T type)
        {
            return this.items.Any(item => item.Type == type);
        }

        /// <summary>
        /// Determines whether the queue contains the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>System.Boolean.</returns>
        [Pure]
        public bool Contains([NotNull] Item item)
        {
            return this.items.Contains(item);
        }

        /// <summary>
        /// Swaps the priority of two items.
        /// </summary>
        /// <param name="item1">The first item.</param>
        /// <param name="item2">The second item.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="EmpiresException"></exception>
        public void PositionSwap([NotNull] Item item1, [NotNull] Item item2)
        {
            Contract.Requires<ArgumentNullException>(item1 != null, "item1");
            Contract.Requires<ArgumentNullException>(item2 != null, "item2");

            int pos1 = this.items.IndexOf(item1);
            int pos2 = this.items.IndexOf(item2);

            if (pos1 != -1 && pos2 != -1)
            {
                this.items[pos1] = item2;
                this.items[pos2] = item1;
            }
            else
            {
                throw new EmpiresException("Invalid Queue Item");
            }
        }

        /// <summary>
        /// Moves an item to the previous position (higher priority)
        /// </summary>
        /// <param name="item">The item to move up.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="EmpiresException"></exception>
        public void MoveUp([NotNull] Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null, "item");

            int pos = this.items.IndexOf(item);
            if (pos != -1)
            {
                if (pos > 0) //Greater than, not >=, as we want the earlier position.
                {
                    // PositionSwap looks both items up again, so this reaches the same result as a
                    // direct swap of pos and pos - 1.
                    this.PositionSwap(item, items[pos - 1]);
                }
            }
            else
            {
                throw new EmpiresException("Invalid Queue Item");
            }
        }

        /// <summary>
        /// Moves an item to the next position (lower priority)
        /// </summary>
        /// <param name="item">The item to move down.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="EmpiresException"></exception>
        public void MoveDown([NotNull] Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null, "item");

            int pos = this.items.IndexOf(item);
            if (pos != -1)
            {
                // The last item stays where it is; moving it down is a silent no-op, as moving the
                // first item up is.
                if (pos < items.Count - 1)
                {
                    this.PositionSwap(item, this.items[pos + 1]);
                }
            }
            else
            {
                throw new EmpiresException("Invalid Queue Item");
            }
        }

        /// <summary>
        ///  Call this each normal turn to process the items.
        /// </summary>
        public void Process()
        {
            if (this.items.Any()) // If we have no items, don't do anything!
            {
                // Last turn's leftover is spent before this turn's income, and both go to the
                // front item first.
                double unitsAvailable = this.UnitsAvailable() + this.overflow;
                do
                {
                    Item item = this.items.First();
                    unitsAvailable = this.ProcessOne(item, unitsAvailable);
                    // Only the front item is ever worked on; a later item waits until every item
                    // before it is done.
                    if (item.UnitsRemaining == 0)
                    {
                        this.Perform(item);
                        // Resources are not returned because a finished item has consumed them.
                        this.RemoveItemAssumingExists(item, false);
                    }
                }
                while (unitsAvailable > 0 && this.items.Count != 0); //There may be a 0-length item

                // Any units left after the queue empties are kept for the next turn; the
                // fractional part lost in ProcessOne is not.
                this.overflow = unitsAvailable > 0 ? unitsAvailable : 0;
            }
        }
        #endregion Methods (Item)

        #region Methods (Queue)

        /// <summary>
        /// Determines whether the specified instance has a particular type, and would meet requirements to build.
        /// This does not check if we have enough resources to build it!
        /// </summary>
        /// <param name="type">The instance.  This may be null, in which case it's stuck in the queue forever and problems begin to appear.</param>
        /// <returns>System.Boolean.</returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        [Pure]
        public bool CanAdd([NotNull] T type)
        {
            Contract.Requires<ArgumentNullException>(type != null, "type");
            // An empty function array allows every type.
            return this.CanAddFunctions().None(fn => fn.Invoke(type));
        }

        /// <summary>
        /// Returns all instances that can be added to the queue by <seealso cref="CanAdd" />.
        /// </summary>
        /// <returns>System.IEnumerable&lt;T&gt;.</returns>
        [Pure]
        [NotNull]
        public IEnumerable<T> CanAdd()
        {
            return NamedResource<T>.All().Where(this.CanAdd);
        }

        /// <summary>
        /// Adds the specified amount to our queue's overflow.
        /// </summary>
        /// <param name="amount">The amount.</param>
        public void AddToOverflow(double amount)
        {
            if (amount > 0)
            {
                this.overflow += amount;
            }
        }

        #endregion Methods (Queue)

        #region Helper Methods

        /// <summary>
        /// Processes a single item
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="availableUnits">The available units.</param>
        /// <returns>System.Double.</returns>
        protected double ProcessOne(Item item, double availableUnits)
        {
            if (availableUnits > 0)
            {
                // Example: 300 available for an item with 120 remaining leaves 180 for the next
                // item.
                if (availableUnits > item.UnitsRemaining)
                {
                    availableUnits -= item.UnitsRemaining;
                    item.unitsRemaining = 0;
                }
                else
                {
                    // Only whole units are applied; with 99.7 available the item drops by 99 and
                    // the 0.7 is discarded, not kept as overflow.
                    item.unitsRemaining -= (int)Math.Floor(availableUnits);
                    availableUnits = 0;
                }
            }
            return availableUnits;
        }

        /// <summary>
        /// Removes the item, assuming that it exisits.
        /// </summary>
        /// <param name="item">The item.</param>
        protected void RemoveItemAssumingExists(Item item, bool returnResources= true)
        {
            // Items from another queue are rejected even though Remove would simply return false
            // for them.
            Contract.Requires<ArgumentException>(item.Queue == this);
            // If the item is already gone nothing is returned, so resources are never handed back
            // twice.
            if (this.items.Remove(item))
            {
                if (returnResources)
                {
                    this.ReturnRequired(item);
                }
            }

        }

        /// <summary>
        /// Helper method for returning resources to empire
        /// </summary>
        /// <param name="empire">The empire.</param>
        /// <param name="percentageRemaining">The percentage remaining.</param>
        /// <param name="required">The required.</param>
        protected static void ReturnRequiredHelper([NotNull] Empire empire, double percentageRemaining, [NotNull] IReadOnlyDictionary<Resource, int> required)
        {
            Contract.Requires<ArgumentNullException>(empire != null, "empire");
            Contract.Requires<ArgumentNullException>(required != null, "required");
            Contract.Requires<ArgumentOutOfRangeException>(percentageRemaining > 0 && percentageRemaining <= 1);

            foreach (var req in required)
            {
                // Refunds round down. Example: 45 of a resource at 0.5 remaining gives back 22.
                empire.ResourceManager.Add(req.Key, (int)Math.Floor(req.Value * percentageRemaining));
            }
        }

        /// <summary>
        /// Private backing list for our items on this queue
        /// </summary>
        private readonly List<Item> items = new List<Item>();

        /// <summary>
        /// instance member to keep track of any left over 'progress points'
        /// in our queue.
        /// </summary>
        private double overflow;
        #endregion Helper Methods 

        #region Nested type: Item

        /// <summary>
        /// Instances of this class represent things currently on the queue, kind of an instance of the production queue within its class
        /// Very lightweight.
        /// </summary>
        public sealed class Item : ISerializable, IHashable
        {
            #region Properties (Public, Readonly)

            [Pure] public BaseQueue<T> Queue { get { return this.queue; } }
            [Pure]
            public int Id
            {
                get { return this.id; }
            }

            [Pure]
            public T Type
            {
                get { return this.type; }
            }

            [Pure]
            public int UnitsRemaining
            {
                get { return this.unitsRemaining; }
            }


            [Pure]
            public double PercentageRemaining
            {
                // A starting cost of zero gives NaN for 0/0, so a zero-cost item has no meaningful
                // percentage.
                get { return (double)this.unitsRemaining / startingCost; }
            }

            [Pure]
            public double PercentageComplete
            {
                get { return 1 - this.PercentageRemaining; }
            }

            [Pure]
            public int StartingCost
            {
                get { return this.startingCost; }
            }
            #endregion Properties (Public, Readonly)

            #region Methods (Public)

            /// <summary>
            /// Initialize a queue item.
            /// </summary>
            /// <param name="queue">The queue this item belongs to.</param>
            /// <param name="id">The id of this item.</param>
            /// <param name="type">The instance of <seealso cref="NamedResource{T}" /> this queue is acting upon.</param>
            /// <param name="remaining">The starting units of this queue.</param>
            /// <exception cref="System.ArgumentNullException"></exception>
            /// <exception cref="System.ArgumentOutOfRangeException"></exception>
            public Item([NotNull] BaseQueue<T> queue, int id, [NotNull] T type, int remaining)
            {
                Contract.Requires<ArgumentNullException>(queue != null, "queue");
                Contract.Requires<ArgumentNullException>(type != null, "type");
                Contract.Requires<ArgumentOutOfRangeException>(remaining >= 0);

                this.queue = queue;
                this.id = id;
                this.type = type;
                startingCost = remaining;
                // Because InitialAmount is subtracted without a floor, remaining units can start
                // below zero if the initial amount exceeds the cost.
                this.unitsRemaining = remaining - queue.InitialAmount(this);
            }

            /// <summary>
            /// Initializes a queue item, directly inserting a specification
            /// </summary>
            /// <param name="queue">The queue this item belongs to.</param>
            /// <param name="id">The id of this item.</param>
            /// <param name="type">The instance of <seealso cref="NamedResource{T}" /> this queue is acting upon.</param>
            /// <param name="remaining">The units remaining.</param>
            /// <param name="startingCost">The starting cost.</param>
            /// <exception cref="System.ArgumentNullException"></exception>
            /// <exception cref="System.ArgumentOutOfRangeException"></exception>
            /// <exception cref="System.ArgumentException"></exception>
            public Item([NotNull] BaseQueue<T> queue, int id, [NotNull] T type, int remaining, int startingCost)
            {
                Contract.Requires<ArgumentNullException>(queue != null, "queue");
                Contract.Requires<ArgumentNullException>(type != null, "type");
                // Deserialized items must not have more units left than they started with.
                Contract.Requires<ArgumentException>(remaining <= startingCost);
                Contract.Requires<ArgumentOutOfRangeException>(remaining >= 0);
                Contract.Requires<ArgumentOutOfRangeException>(startingCost >= 0);
                this.queue = queue;
                this.id = id;
                this.type = type;
                this.unitsRemaining = remaining;
                this.startingCost = startingCost;
            }


            /// <summary>
            /// Serialize the current instance to a JsonWriter in an Json Object format.
            /// </summary>
            /// <param name="w">The JsonWriter to write to.</param>
            /// <param name="detailLevel">The <see cref="SerializeLevel" /> of details to include.
            /// This does not include every level of detail, although it is a member to satisfy <seealso cref="ISerializable.Serialize(Newtonsoft.Json.JsonWriter,Empires.Core.Serialization.SerializeLevel)" />'s contract.</param>
            /// <exception cref="System.ArgumentNullException"></exception>
            public void Serialize([NotNull] JsonWriter w, SerializeLevel detailLevel)
            {
                Contract.Requires<ArgumentNullException>(w != null, "w");

                w.WriteStartObject();
                w.WritePropertyName("ID");
                w.WriteValue(this.id);

                w.WritePropertyName("Type");
                w.WriteValue(this.type.Name);

                w.WritePropertyName("UnitsRemaining");
                w.WriteValue(this.unitsRemaining);

                w.WritePropertyName("StartingCost");
                w.WriteValue(this.startingCost);
                w.WriteEndObject();
            }
            /// <summary>
            /// Incorporates <see cref="Type" />'s Name, alongside Id and UnitsRemaining into the hasher.
            ///     Names are assumed to be unique within a type.
            ///     This is because we require type, owner, id and Units Remaining to uniquely identify a queue item.
            ///     The same type of kind in the same position, within the same queue, on a different empire, must be unique
            ///     Owner empire is incorporated elsewhere, so can be dropped from here.
            /// </summary>
            /// <param name="h">The h.</param>
            /// <exception cref="System.ArgumentNullException"></exception>
            public void Hash([NotNull] Hasher h)
            {
                Contract.Requires<ArgumentNullException>(h != null, "h");
                h.Update(this.id);
                h.Update(this.type.Name);
                // Units remaining is hashed so that progress differences between clients show up
                // as a desync.
                h.Update(this.unitsRemaining);
                h.Update(this.startingCost);
            }
            #endregion Methods (Public)

            #region Member Details

            private readonly BaseQueue<T> queue;
            private readonly int id;
            private readonly T type;
            private readonly int startingCost;
            internal int unitsRemaining;
            #endregion Member Details
        }
        #endregion Nested type: Item

        #region IDeserializable Members

        /// <summary>
        /// Deserailizes this instance.  We expect a bunch of JProperties that can be cast to <see cref="Item" /> (Id,Type,UnitsRemaining)
        /// </summary>
        /// <param name="root">The root.</param>
        /// <exception cref="ArgumentNullException"><paramref name="root" /> is <c>null</c>.</exception>
        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null, "root");

            // The queue is emptied before reading, so old items are dropped without returning
            // their resources.
            this.items.Clear();
            this.overflow = 0;

            if (root != null)
            {
                foreach (JToken token in root["Items"])
                {
                    int id = (int)token["ID"];
                    // Items are rebuilt with the five-argument constructor so InitialAmount is not
                    // subtracted a second time on load.
                    T type = NamedResource<T>.Obtain((string)token["Type"]);
                    int currentCost = (int)token["UnitsRemaining"];
                    int startingCost = (int)token["StartingCost"];
                    this.items.Add(new Item(this, id, type, currentCost, startingCost));
                }

                // Overflow is absent when it was zero, as Serialize omits it in that case, so zero
                // is the default.
                GameResources.Read(root, "Overflow", out this.overflow, 0d);
            }
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Serialize this instance.  We don't do anything funny, but we do expect a list of <see cref="Item" />s
        /// </summary>
        /// <param name="w">The w.</param>
        /// <param name="detailLevel">The detail level.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public void Serialize([NotNull] JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null, "w");
            w.WriteStartObject();
            {
                if (detailLevel == SerializeLevel.Detailed)
                {
                    w.WritePropertyName("UnitsAvailable");
                    w.WriteValue(this.UnitsAvailable());
                }
                w.WritePropertyName("Items");
                {
                    w.WriteStartArray();
                    foreach (BaseQueue<T>.Item item in this.items)
                    {
                        item.Serialize(w, detailLevel);
                    }
                    w.WriteEndArray();
                }
                // Zero overflow is left out; Deserialize restores it as zero.
                if (overflow > 0)
                {
                    w.WritePropertyName("Overflow");
                    w.WriteValue(this.overflow);
                }
            }
            w.WriteEndObject();
        }

        #endregion

        #region IHashable Members

        /// <summary>
        /// Hashes the specified h.
        /// In the event there is an item in the queue with the same <see cref="Item.Type" /> twice, this will cause a hash inaccuracy, as they would produce equivelent hashes if in the same initial position.
        /// Since we require an Empire to hash (this queue being contained within), and Queue items have the opportunity to be moved up in position, this is unlikely
        /// to produce desyncs.
        /// We have to ensure different lengths are treated differently, as nulls are not fed to the hasher.  This means that [1,2,3,{null},5], [1,2,3,5], and [1,2,3,{null},{null},5]
        /// must all produce different hashes.
        /// </summary>
        /// <param name="h">The h.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public void Hash([NotNull] Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null, "h");
            foreach (var item in this.items)
            {
                // Item order goes into the hash, so swapping two items changes the queue's hash.
                h.Update(item);
            }
            h.Update(this.overflow);
        }

        /// <summary>
        /// Returns the amount of "stuff" that this has overflowed.  This member will be wrong in most cases - it contains stuff that exceeds the value from
        /// the previous turn, but in things like cities, where territory continues to grow, we'll see it accumulate in sizable amounts over time until you kill it.
        /// </summary>
        /// <value>The overflow.</value>
        [Pure]
        public double Overflow
        {
            get { return overflow; }
        }
        #endregion

        /// <summary>
        /// Exception when an item is not in this queue.
        /// </summary>
        [Serializable]
        public sealed class InvalidItem : EmpiresException
        {
            public InvalidItem(Item item)
                : base("The item " + item + " is not in the queue.")
            {
            }
        }

        [ContractInvariantMethod]
        private void Contracts()
        {
            Contract.Invariant(Contract.ForAll(items, item => item != null));
            // No two distinct items may share an Id, since Get(int) returns only the first match.
            Contract.Invariant(Contract.ForAll(items, a => !Contract.Exists(items, b => a.Id == b.Id && a != b)));
        }
    }
}
