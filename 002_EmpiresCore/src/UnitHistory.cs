using System;
using System.Diagnostics.Contracts;
using Empires.Core.Crypto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Empires.Core.Serialization;

namespace Empires.Core
{
    /// <summary>
    /// Manages the history of a unit type for a player.
    /// </summary>
    public sealed class UnitHistory : ISerializable, IDeserializable
    {
        /// <summary>
        /// Gets the amount of units of work created.
        /// </summary>
        public int Created { get; set; }

        /// <summary>
        /// Gets the amount of units of work defeated.
        /// </summary>
        public int Defeated { get; set; }

        /// <summary>
        /// Gets the amount of units of work lost.
        /// </summary>
        public int Lost { get; set; }

        /// <summary>
        /// Gets the amount of units of work disbanded.
        /// </summary>
        public int Disbanded { get; set; }

        /// <summary>
        /// Gets the amount of units that were added to a zone.
        /// </summary>
        public int Added { get; set; }

        /// <summary>
        /// Gets the amount of units that left a zone.
        /// </summary>
        public int Removed { get; set; }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        [Pure]
        public override string ToString()
        {
            // The six counters always appear in declaration order, so the text can be compared
            // position by position between two instances.
            return string.Format("({0} {1} {2} {3} {4} {5})",
                Created, Defeated, Lost, Disbanded, Added, Removed);
        }

        /// <summary>
        /// Writes this object into a JSON format.
        /// </summary>
        /// <param name="w">The <see cref="JsonWriter"/> used to write.</param>
        /// <param name="detailLevel">The detail kept while writing this object.</param>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);
            
            w.WriteStartObject();

            // Outside detailed output a zero counter is omitted; Deserialize reads a missing key
            // back as 0, so the values survive a round trip either way.
            if ((Created != 0) || (detailLevel == SerializeLevel.Detailed))
            {
                w.WritePropertyName("Created");
                w.WriteValue(Created);
            }

            if ((Defeated != 0) || (detailLevel == SerializeLevel.Detailed))
            {
                w.WritePropertyName("Defeated");
                w.WriteValue(Defeated);
            }

            if ((Lost != 0) || (detailLevel == SerializeLevel.Detailed))
            {
                w.WritePropertyName("Lost");
                w.WriteValue(Lost);
            }

            if ((Disbanded != 0) || (detailLevel == SerializeLevel.Detailed))
            {
                w.WritePropertyName("Disbanded");
                w.WriteValue(Disbanded);
            }

            if ((Added != 0) || (detailLevel == SerializeLevel.Detailed))
            {
                w.WritePropertyName("Added");
                w.WriteValue(Added);
            }

            if ((Removed != 0) || (detailLevel == SerializeLevel.Detailed))
            {
                w.WritePropertyName("Removed");
                w.WriteValue(Removed);
            }
            
            w.WriteEndObject();
        }

        /// <summary>
        /// Initializes the object's values from a JSON token.
        /// </summary>
        /// <param name="root">The root JSON token.</param>
        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null);

            // One local is reused for every key; each Read call overwrites it, with 0 as the value
            // for an absent key.
            int value;
            // Every counter is assigned, so values left over from an earlier load never carry into
            // this one.
            GameResources.Read(root, "Created", out value, 0);
            Created = value;

            GameResources.Read(root, "Defeated", out value, 0);
            Defeated = value;

            GameResources.Read(root, "Lost", out value, 0);
            Lost = value;

            GameResources.Read(root, "Disbanded", out value, 0);
            Disbanded = value;

            GameResources.Read(root, "Added", out value, 0);
            Added = value;

            GameResources.Read(root, "Removed", out value, 0);
            Removed = value;
        }
    }
}
