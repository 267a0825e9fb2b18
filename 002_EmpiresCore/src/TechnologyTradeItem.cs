namespace Empires.Core
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Diagnostics.Contracts;
    using Empires.Core.Serialization;
    using Empires.Core.Crypto;

    /// <summary>
    /// Represents a technology that can be traded.
    /// </summary>
    [Pure]
    public sealed class TechnologyTradeItem : ITradeItem
    {
        /// <summary>
        /// Initializes a new TechnologyTradeItem.
        /// </summary>
        /// <param name="tech">The technology to be traded.</param>
        public TechnologyTradeItem(Technology tech)
        {
            // A null technology is refused here, because CanPerform, Hash and Serialize read the
            // technology without a check.
            Contract.Requires<ArgumentNullException>(tech != null, "tech");
            
            this.tech = tech;
        }

        /// <summary>
        /// Deserializes a technology trade item from a JSON object.
        /// </summary>
        /// <param name="root">The JSON object.</param>
        public TechnologyTradeItem(JToken root)
        {
            // The token is the technology's name string written by Serialize, looked up in the
            // shared named-resource table.
            tech = NamedResource<Technology>.Obtain((string)root);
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

            // The technology must be marked tradeable, the giver must know it, and the receiver
            // must already know its required technology.
            return tech.IsTradeable && from.HasResearched(tech) && to.HasResearched(tech.RequiredTechnology);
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

            // Only the receiver changes. The giver keeps the technology, so this item gives
            // knowledge away without losing it.
            to.SetResearched(tech);
        }

        /// <summary>
        /// Determine whether this trade item is the same as another trade item.
        /// </summary>
        /// <param name="item">The item that this item may be the same as.</param>
        /// <returns>true if the items are the same, false if they are not.</returns>
        public bool SameAs(ITradeItem item)
        {
            var i = item as TechnologyTradeItem;
            // Technologies are compared by reference, so the same technology can be offered only
            // once per side of a trade.
            return i != null && i.tech == tech;
        }

        /// <summary>
        /// Returns the string representation of this trade item.
        /// </summary>
        /// <returns>the string representation of this trade item</returns>
        public override string ToString()
        {
            return "TechnologyTradeItem {" + tech.Name + "}";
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
            // The name is both the saved value and the hashed value, so renaming a technology
            // breaks saved trades that refer to it.
            w.WriteValue(tech.Name);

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

            h.Update(tech.Name);
        }

        #endregion Fields

        readonly Technology tech;
    }
}
