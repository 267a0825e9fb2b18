namespace Empires.Core
{
    using Empires.Core.Crypto;
    using Empires.Core.Serialization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Linq;

    /// <summary>
    /// Represents a collection of items within a trade.
    /// </summary>
    [Pure]
    public sealed class TradeContents : IDeserializable, ISerializable, IHashable
    {
        /// <summary>
        /// Initializes a new TradeContents with an empty collection of items.
        /// </summary>
        /// <param name="trade">The parent trade object.</param>
        /// <param name="requested">Whether these are the items the trade asks of its To empire.</param>
        public TradeContents(Trade trade, bool requested = false)
        {
            // Each side keeps a link to its trade so that items are checked against the trade's
            // From and To empires, in the direction its items go.
            Contract.Requires<ArgumentNullException>(trade != null, "trade");

            this.items = new List<ITradeItem>();
            this.trade = trade;
            this.requested = requested;
        }

        /// <summary>The empire that gives these items.</summary>
        Empire Giver => requested ? trade.To : trade.From;

        /// <summary>The empire that receives these items.</summary>
        Empire Receiver => requested ? trade.From : trade.To;

        /// <summary>
        /// Adds an item to the TradeContents.
        /// </summary>
        /// <param name="item">The item to add.</param>
        public void Add(ITradeItem item)
        {
            Contract.Requires<ArgumentNullException>(item != null, "item");

            // An item is refused, with an exception, when it cannot be done now or an equal item
            // (by SameAs) is already listed. Duplicates never enter the list through Add.
            if (item.CanPerform(Giver, Receiver) && !Contains(item))
                items.Add(item);
            else throw new EmpiresException("Cannot offer the item: "+item+".");
        }

        /// <summary>
        /// Removes an item from the TradeContents.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        public void Remove(ITradeItem item)
        {
            Contract.Requires<ArgumentNullException>(item != null, "item");

            // Every item equal by SameAs is removed, not only the instance passed in. Removing an
            // item that is not there does nothing.
            items.RemoveAll(i => i.SameAs(item));
        }

        /// <summary>
        /// Determines whether this collection contains a specified item.
        /// </summary>
        /// <param name="item">The item to check for.</param>
        /// <returns>true if the TradeContents contains the item, false if it does not.</returns>
        public bool Contains(ITradeItem item)
        {
            Contract.Requires<ArgumentNullException>(item != null, "item");

            // Membership uses SameAs rather than reference equality, so two separate instances for
            // the same tile, unit or empire match.
            return items.Any(i => i.SameAs(item));
        }

        /// <summary>
        /// Performs all the items in this collection.
        /// </summary>
        internal void Accept()
        {
            // Items run in the order they were added; Trade.Accept has checked them again first.
            foreach (var item in items)
                item.Perform(Giver, Receiver);
        }

        /// <summary>
        /// Whether every item can still be performed, as conditions may have changed since Add.
        /// </summary>
        internal bool CanAccept() => items.All(item => item.CanPerform(Giver, Receiver));

        #region IDeserializable Members

        /// <summary>
        /// Deserializes this object from a JSON object.
        /// </summary>
        /// <param name="root">The JSON object to deserialize from.</param>
        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null);

            // Loading skips Add, so items are not checked against CanPerform or for duplicates.
            items.Clear();

            foreach (var child in root)
            {
                // "Type" holds the full type name written by each item's Serialize. Type.GetType
                // with a name but no assembly only finds types in the calling assembly or in
                // mscorlib.
                var type = (string)child["Type"];
                var value = child["Value"];

                try
                {
                    var itemType = Type.GetType(type);
                    // Only types that implement ITradeItem are created, and each is built through
                    // its constructor that takes a JToken. A missing "Value" reaches it as null.
                    var item = itemType != null && typeof(ITradeItem).IsAssignableFrom(itemType)
                        ? (ITradeItem)Activator.CreateInstance(itemType, value)
                        : null;
                    // An item that cannot be found or built is logged and skipped, so one bad
                    // entry does not stop the rest of the list from loading.
                    if (item != null)
                        items.Add(item);
                    else Debug.Error("Unable to find a valid trade item of type {0}", type);
                }
                catch (Exception e)
                {
                    Debug.Error("Unable to find a valid trade item of type {0} with exception {1}", type, e);
                }
            }
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Serializes this object.
        /// </summary>
        /// <param name="w">The JSON writer.</param>
        /// <param name="detailLevel">The level of detail to serialize at.</param>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);

            w.WriteStartArray();

            foreach (var item in items)
                item.Serialize(w, detailLevel);

            w.WriteEndArray();
        }

        #endregion

        #region IHashable Members

        /// <summary>
        /// Updates <paramref name="h"/> with the hash of this object's 
        /// current state.
        /// </summary>
        /// <param name="h">The hasher.</param>
        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);

            // Items are hashed in list order, so the same items added in a different order give a
            // different hash.
            h.UpdateMany(items);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the contained items.
        /// </summary>
        public IEnumerable<ITradeItem> Items => this.items;

        #endregion

        #region Fields

        readonly Trade trade;        
        readonly bool requested;
        readonly List<ITradeItem> items;

        #endregion
    }
}
