namespace Empires.Core
{
    using Empires.Core.Crypto;
    using Empires.Core.Serialization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Diagnostics.Contracts;

    /// <summary>
    /// Represents an offer/contract between two players.
    /// </summary>
    [Pure]
    public sealed class Trade : IDeserializable, ISerializable, IHashable
    {
        /// <summary>
        /// Initializes a new (mutable) offer.
        /// </summary>
        /// <param name="from">The empire originating the offer.</param>
        /// <param name="to">The empire the offer is being issued to.</param>
        public Trade(Empire from, Empire to)
        {
            Contract.Requires<ArgumentNullException>(from != null, "from");
            Contract.Requires<ArgumentNullException>(to != null, "to");

            this.from = from;
            this.to = to;
            // Both sides belong to this trade; offered items go from From to To, requested items
            // from To to From.
            this.offering = new TradeContents(this);
            this.requesting = new TradeContents(this, true);
        }

        #region Properties

        /// <summary>
        /// Gets the empire the offer is coming from.
        /// </summary>
        public Empire From => from;

        /// <summary>
        /// Gets the empire the offer is being issued to.
        /// </summary>
        public Empire To => to;

        /// <summary>
        /// Gets the items being offered in the trade.
        /// </summary>
        public TradeContents Offering => offering;

        /// <summary>
        /// Gets the items being requested in the trade.
        /// </summary>
        public TradeContents Requesting => requesting;

        #endregion

        #region Methods

        /// <summary>
        /// Accepts a trade.
        /// </summary>
        public void Accept()
        {
            // Every item is checked again first, so a trade that can no longer be performed moves
            // nothing. The offered items run before the requested items, each side in the order
            // they were added.
            if (!offering.CanAccept() || !requesting.CanAccept())
                throw new EmpiresException("The trade can no longer be performed.");
            offering.Accept();
            requesting.Accept();
        }

        #region IDeserializable Members

        /// <summary>
        /// Deserializes this object from a JSON object.
        /// </summary>
        /// <param name="root">The JSON object to deserialize from.</param>
        public void Deserialize(JToken root)
        {
            // Only the item lists are read. From and To are fixed by the constructor, and the
            // saved "From" and "To" names are not checked against them.
            Contract.Requires<ArgumentNullException>(root != null);
            
            offering.Deserialize(root["Offering"]);
            requesting.Deserialize(root["Requesting"]);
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

            w.WritePropertyName("From");
            // Empires are saved by name. Deserialize does not read these two names back.
            w.WriteValue(from.Name);

            w.WritePropertyName("To");
            w.WriteValue(to.Name);

            w.WritePropertyName("Offering");
            offering.Serialize(w, detailLevel);

            w.WritePropertyName("Requesting");
            requesting.Serialize(w, detailLevel);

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

            // The From and To names are part of the hash, so the same items between different
            // empires hash differently.
            h.Update(from.Name);
            h.Update(to.Name);
            h.Update(offering);
            h.Update(requesting);
        }

        #endregion

        #endregion

        #region Fields

        readonly Empire from;
        readonly Empire to;
        readonly TradeContents offering;
        readonly TradeContents requesting;

        #endregion
    }
}
