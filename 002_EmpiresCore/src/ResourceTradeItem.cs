namespace Empires.Core
{
    using Empires.Core.Crypto;
    using Empires.Core.Serialization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Diagnostics.Contracts;

    /// <summary>
    /// Represents a resource that can be traded.
    /// </summary>
    [Pure]
    public sealed class ResourceTradeItem : ITradeItem
    {
        /// <summary>
        /// Initializes a new ResourceTradeItem.
        /// </summary>
        /// <param name="resource">The resource to be traded.</param>
        /// <param name="amount">The amount to be traded.</param>
        public ResourceTradeItem(Resource resource, int amount)
        {
            Contract.Requires<ArgumentNullException>(resource != null, "resource");
            // Zero is allowed, so an item can move nothing; negative amounts are refused.
            Contract.Requires<ArgumentOutOfRangeException>(amount >= 0);
            
            this.resource = resource;
            this.amount = amount;
        }

        /// <summary>
        /// Deserializes a resource trade item from a JSON object.
        /// </summary>
        /// <param name="root">The JSON object.</param>
        public ResourceTradeItem(JToken root)
        {
            // Unlike the other items, the value is an object with "Name" and "Amount", matching
            // the nested object written by Serialize.
            this.resource = NamedResource<Resource>.Obtain((string)root["Name"]);
            // The amount read back is not checked for being non-negative, unlike in the other
            // constructor.
            this.amount = (int)root["Amount"];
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
        public bool CanPerform(Empire @from, Empire to)
        {
            Contract.Requires<ArgumentNullException>(from != null, "from");
            Contract.Requires<ArgumentNullException>(to != null, "to");

            // Only the giver's stock is checked. The receiver needs nothing, and the check is made
            // when the item is added.
            return @from.ResourceManager.Enough(resource, amount);
        }

        /// <summary>
        /// Performs the trade item.
        /// </summary>
        /// <param name="from">The empire the trade item originated from.</param>
        /// <param name="to">The empire the trade item is being delivered to.</param>
        public void Perform(Empire @from, Empire to)
        {
            Contract.Requires<ArgumentNullException>(from != null, "from");
            Contract.Requires<ArgumentNullException>(to != null, "to");

            // The amount is taken from the giver before it is added to the receiver. The item's
            // amount is unchanged, so the total across both empires stays the same.
            from.ResourceManager.Minus(resource, amount);
            to.ResourceManager.Add(resource, amount);
        }

        /// <summary>
        /// Determine whether this trade item is the same as another trade item.
        /// </summary>
        /// <param name="item">The item that this item may be the same as.</param>
        /// <returns>true if the items are the same, false if they are not.</returns>
        public bool SameAs(ITradeItem item)
        {
            var i = item as ResourceTradeItem;
            // The amount is part of identity, so 5 gold and 10 gold are different items, and
            // TradeContents can hold both.
            return i != null && i.amount == this.amount && i.resource == this.resource;
        }


        /// <summary>
        /// Returns the string representation of this trade item.
        /// </summary>
        /// <returns>the string representation of this trade item</returns>
        public override string ToString()
        {
            return "ResourceTradeItem {" + resource.Name + ": " + amount + "}";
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
            w.WriteStartObject();

            w.WritePropertyName("Name");
            w.WriteValue(resource.Name);

            w.WritePropertyName("Amount");
            w.WriteValue(amount);
            
            w.WriteEndObject();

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

            h.Update(resource.Name);
            // The name and amount are both hashed, so changing only the amount changes the trade's
            // hash.
            h.Update(amount);
        }

        #endregion Fields

        readonly Resource resource;
        readonly int amount;
    }
}
