using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Empires.Core.Crypto;
using Empires.Core.Serialization;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Empires.Core
{
    /// <summary>
    /// A notification is some bit of information that a player should be told about.
    /// The turn, name and message, are general attributes of a notification, whereas more details about the
    /// message are contained within the <see cref="Details" /> property
    /// </summary>
    public sealed class Notification : ISerializable, IHashable
    {
        /// <summary>
        /// The details dictionary is kept by reference, not copied, so the caller should not change
        /// it after handing it over.
        /// </summary>
        public Notification(int turn, [NotNull] string name, [NotNull] string message, [NotNull] IReadOnlyDictionary<string, string> details)
        {
            Contract.Requires<ArgumentNullException>(name != null, "name");
            Contract.Requires<ArgumentNullException>(message != null, "message");
            Contract.Requires<ArgumentNullException>(details != null, "details");
            // Null keys or values are rejected up front because Serialize and Hash write every
            // pair without checking.
            Contract.Requires<ArgumentNullException>(Contract.ForAll(details, pair => pair.Key != null && pair.Value != null), "all-details");

            this.turn = turn;
            this.name = name;
            this.message = message;
            this.details = details;
        }

        /// <summary>
        /// The turn the notification was generated in
        /// </summary>
        /// <value>The turn.</value>
        [Pure]
        public int Turn
        {
            get { return this.turn; }
        }

        /// <summary>
        /// The name of the notification
        /// </summary>
        /// <value>The name.</value>
        [Pure]
        public string Name
        {
            get { return this.name; }
        }

        /// <summary>
        /// The description of the cause
        /// </summary>
        /// <value>The message.</value>
        [Pure]
        public string Message
        {
            get { return this.message; }
        }

        /// <summary>
        /// Key-Value pairs describing the notification
        /// </summary>
        /// <value>The details.</value>
        [Pure]
        public IReadOnlyDictionary<string, string> Details
        {
            get { return this.details; }
        }

        /// <summary>
        /// Convenience property to get details from the <see cref="Details" /> dictionary
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>System.String.</returns>
        [Pure, NotNull]
        public string Detail([NotNull] string name)
        {
            Contract.Requires<ArgumentNullException>(name != null, "name");

            // An unknown name throws KeyNotFoundException from the dictionary rather than
            // returning null.
            return this.details[name];
        }

        /// <summary>
        /// Serialize the current Notification instance, writing a dictionary mapping properties to values
        /// </summary>
        /// <param name="w">The writer to use</param>
        /// <param name="detailLevel">Amount of detail to include</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public void Serialize([NotNull] JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null, "w");

            w.WriteStartObject();

            w.WritePropertyName("Turn");
            w.WriteValue(this.turn);

            w.WritePropertyName("Name");
            w.WriteValue(this.name);

            w.WritePropertyName("Message");
            w.WriteValue(this.message);

            w.WritePropertyName("Details");
            w.WriteStartObject();
            {
                // Pairs are written in the dictionary's own enumeration order, which is not
                // guaranteed; only Hash sorts them.
                foreach (KeyValuePair<string, string> pair in this.details)
                {
                    w.WritePropertyName(pair.Key);
                    w.WriteValue(pair.Value);
                }
            }
            w.WriteEndObject();

            w.WriteEndObject();
        }

        /// <summary>
        /// Incorporates this.turn name, message and details into the hasher.
        /// To make this more self-describing (and thus more specific), we treat each pair in the details dictionary as 2 individual strings.
        /// Since we order our details dictionary, this should be safe across multiple platforms and instances.
        /// </summary>
        /// <param name="h">The h.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public void Hash([NotNull] Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null, "h");

            h.Update(this.turn);
            h.Update(this.name);
            h.Update(this.message);

            // Sorting by key makes the hash independent of insertion order, so two clients with
            // the same details agree.
            foreach (KeyValuePair<string, string> pair in this.details.OrderBy(pair => pair.Key))
            {
                // Key and value are fed separately, so a pair such as "ab" -> "c" still differs
                // from "a" -> "bc" only if the hasher separates strings.
                h.Update(pair.Key);
                h.Update(pair.Value);
            }
        }

        private readonly int turn;
        private readonly string name;
        private readonly string message;
        private readonly IReadOnlyDictionary<string, string> details;
    }
}
