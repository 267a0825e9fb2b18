namespace Empires.Core
{
    using Empires.Core.Crypto;
    using Empires.Core.Serialization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Diagnostics.Contracts;
    using System.Linq;

    /// <summary>
    /// Represent an item that can be traded needing it be be specified to meet an empire.
    /// </summary>
    [Pure]
    public sealed class MeetEmpireTradeItem : ITradeItem
    {
        /// <summary>
        /// Initializes a new MeetEmpireTradeItem.
        /// </summary>
        /// <param name="empire">The empire to meet.</param>
        public MeetEmpireTradeItem(Empire empire)
        {
            // This is the empire to be introduced, not either party of the trade.
            Contract.Requires<ArgumentNullException>(empire != null, "empire");
            
            this.empire = empire;
        }

        /// <summary>
        /// Deserializes a meet-empire trade item from a JSON object.
        /// </summary>
        /// <param name="root">The JSON object.</param>
        public MeetEmpireTradeItem(JToken root)
        {
            // The token is the empire's name written by Serialize, so empires must be loaded
            // before trades.
            this.empire = Game.Universe.GetEmpire((string)root);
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
            
            // True when the giver has already met the empire to be introduced.
            var notMet = !from.Diplomacy.Unmet().Contains(empire);
            // True when the receiver has not yet met that empire.
            var notMeet = to.Diplomacy.Unmet().Contains(empire);

            // An introduction is possible only when the giver knows the empire and the receiver
            // does not.
            return notMet && notMeet;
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

            // Only the receiver meets the empire. The giver's relations do not change.
            to.Diplomacy.Meet(empire);
        }

        /// <summary>
        /// Determine whether this trade item is the same as another trade item.
        /// </summary>
        /// <param name="item">The item that this item may be the same as.</param>
        /// <returns>true if the items are the same, false if they are not.</returns>
        public bool SameAs(ITradeItem item)
        {
            var i = item as MeetEmpireTradeItem;
            // Items are the same when they introduce the same empire, so each empire can be
            // introduced once per side.
            return i != null && i.empire == this.empire;
        }

        /// <summary>
        /// Returns the string representation of this trade item.
        /// </summary>
        /// <returns>the string representation of this trade item</returns>
        public override string ToString()
        {
            return "MeetEmpireTradeItem {" + empire.Name + "}";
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
            w.WriteValue(empire.Name);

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

            h.Update(empire.Name);
        }

        #endregion Fields

        readonly Empire empire;
    }
}
