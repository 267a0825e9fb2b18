namespace Empires.Core
{
    using Empires.Core.Crypto;
    using Empires.Core.Serialization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Diagnostics.Contracts;

    /// <summary>
    /// Models a peace offer as a tradeable item.
    /// </summary>
    [Pure]
    public sealed class PeaceTradeItem : ITradeItem
    {
        /// <summary>
        /// Initializes a new PeaceTradeItem.
        /// </summary>
        public PeaceTradeItem()
        {}

        /// <summary>
        /// Deserializes a peace trade item from a JSON object.
        /// </summary>
        /// <param name="root">The JSON object.</param>
        public PeaceTradeItem(JToken root)
        { }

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
            // The item carries no state; who makes peace comes entirely from the trade's two
            // empires.
            Contract.Requires<ArgumentNullException>(@from != null, "from");
            Contract.Requires<ArgumentNullException>(to != null, "to");

            // The giver must be at war and asking for peace. Its view of the other side must be
            // either plain war or war with a peace request too.
            return @from.Diplomacy.OurStatus(to).IsAtWarRequestingPeace()
                && (@from.Diplomacy.TheirStatus(to).IsAtWar()
                    || @from.Diplomacy.TheirStatus(to).IsAtWarRequestingPeace());
        }

        /// <summary>
        /// Performs the trade item.
        /// </summary>
        /// <param name="from">The empire the trade item originated from.</param>
        /// <param name="to">The empire the trade item is being delivered to.</param>
        public void Perform(Empire @from, Empire to)
        {
            Contract.Requires<ArgumentNullException>(@from != null, "from");
            Contract.Requires<ArgumentNullException>(to != null, "to");

            // Peace is accepted on the receiver's side, toward the giver.
            to.Diplomacy.AcceptPeace(@from);
        }

        /// <summary>
        /// Determine whether this trade item is the same as another trade item.
        /// </summary>
        /// <param name="item">The item that this item may be the same as.</param>
        /// <returns>true if the items are the same, false if they are not.</returns>
        public bool SameAs(ITradeItem item)
        {
            // Any two peace items are the same, so a side of a trade holds at most one.
            return item is PeaceTradeItem;
        }

        /// <summary>
        /// Returns the string representation of this trade item.
        /// </summary>
        /// <returns>the string representation of this trade item</returns>
        public override string ToString()
        {
            return "PeaceTradeItem {}";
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
            // No "Value" is written. The JSON constructor ignores its token, so a null value on
            // load is fine.
            w.WritePropertyName("Type");
            w.WriteValue(GetType().FullName);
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
            // A fixed value is hashed, so a side with a peace item hashes differently from the
            // same side without one.
            h.Update(true);
        }

        #endregion
    }
}
