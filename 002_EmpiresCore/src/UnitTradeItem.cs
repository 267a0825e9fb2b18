namespace Empires.Core
{
    using Empires.Core.Crypto;
    using Empires.Core.Serialization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Diagnostics.Contracts;

    /// <summary>
    /// Represents a unit that can be traded.
    /// </summary>
    [Pure]
    public sealed class UnitTradeItem : ITradeItem
    {
        /// <summary>
        /// Initializes a new UnitTradeItem.
        /// </summary>
        /// <param name="unit">The unit to be traded.</param>
        public UnitTradeItem(Unit unit)
        {
            // A null unit is refused here, because every other member reads the unit without a
            // check.
            Contract.Requires<ArgumentNullException>(unit != null, "unit");
            
            this.unit = unit;
        }

        /// <summary>
        /// Deserializes a unit trade item from a JSON object.
        /// </summary>
        /// <param name="root">The JSON object.</param>
        public UnitTradeItem(JToken root)
        {
            // The token is the unit's integer ID written by Serialize, and the unit is looked up
            // in the universe by that ID.
            unit = Game.Universe.GetUnit((int)root);
        }

        #region ITradeItem Members

        /// <summary>
        /// Determines whether it is possible for <paramref name="from"/> to perform
        /// this item as part of a trade with <paramref name="to"/>.
        /// </summary>
        /// <param name="from">The empire that this trade item is coming from.</param>
        /// <param name="to">The empire that this trade is being issued to.</param>
        /// <returns>
        /// <c>true</c> if it is possible, <c>false</c> if it is not.
        /// </returns>
        public bool CanPerform(Empire from, Empire to)
        {
            Contract.Requires<ArgumentNullException>(from != null, "from");
            Contract.Requires<ArgumentNullException>(to != null, "to");

            // The giver must own the unit, and the unit must be standing on a tile the receiver
            // owns, so units are only handed over inside the receiver's land.
            return unit.Owner == from && unit.Location.Owner == to;
        }

        /// <summary>
        /// Performs the trade item.
        /// </summary>
        /// <param name="from">The empire the trade item originated from.</param>
        /// <param name="to">The empire the trade item is being delivered to.</param>
        public void Perform(Empire from, Empire to)
        {
            Contract.Requires<ArgumentNullException>(from != null, "from");
            Contract.Requires<ArgumentNullException>(to != null, "to");

            // Only the owner changes; the unit stays where it is, which is the receiver's tile as
            // CanPerform required.
            unit.Owner = to;
        }

        /// <summary>
        /// Determine whether this trade item is the same as another trade item.
        /// </summary>
        /// <param name="item">The item that this item may be the same as.</param>
        /// <returns>true if the items are the same, false if they are not.</returns>
        public bool SameAs(ITradeItem item)
        {
            var i = item as UnitTradeItem;
            return i != null && i.unit == this.unit;
        }

        /// <summary>
        /// Returns the string representation of this trade item.
        /// </summary>
        /// <returns>the string representation of this trade item</returns>
        public override string ToString()
        {
            return "UnitTradeItem {" + unit.Id + "}";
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

            w.WriteStartObject();

            w.WritePropertyName("Type");
            w.WriteValue(GetType().FullName);

            w.WritePropertyName("Value");
            w.WriteValue(unit.Id);

            w.WriteEndObject();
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

            // The unit is hashed by ID, the same value that is saved, so a reloaded trade hashes
            // the same.
            h.Update(unit.Id);
        }

        #endregion Fields

        readonly Unit unit;
    }
}
