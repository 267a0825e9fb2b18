using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Empires.Core.Crypto;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    /// <summary>
    /// A collection of options, representing some of the properties inside <see cref="Empire"/> that can not be exposed normally, but need to be tracked properly.
    /// All options are strings.
    /// </summary>
    public sealed class EmpireOptions : IDeserializable, ISerializable, IHashable
    {
        private readonly Empire empire;
        /// <summary>
        /// A sorted dictionary keeps keys in ordinal-comparer order, so serialisation and hashing
        /// visit options in the same order on every copy of the game.
        /// </summary>
        private readonly SortedDictionary<string, string> options = new SortedDictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Initialises a new instance of the <see cref="EmpireOptions"/> class.
        /// </summary>
        /// <param name="empire">The <see cref="Empire"/> these options belong to.</param>
        public EmpireOptions(Empire empire)
        {
            this.empire = empire;
        }

        /// <summary>
        /// Gets the <see cref="Empire"/> that these options belong to.
        /// </summary>
        [Pure]
        public Empire Empire
        {
            get { return this.empire; }
        }

        /// <summary>
        /// Gets the value of the given option, or throws if it does not exist.
        /// </summary>
        /// <param name="name">The name of the option.</param>
        /// <returns>The value.</returns>
        /// <exception cref="System.ArgumentNullException">If <paramref name="name"/> is <c>null</c>.</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">If the option does not exist.</exception>
        public string this[string name]
        {
            [Pure]
            get
            {
                Contract.Requires<System.ArgumentNullException>(name != null, "name != null");
                return this.Get(name);
            }

            set
            {
                Contract.Requires<System.ArgumentNullException>(name != null, "name != null");
                Contract.Requires<System.ArgumentNullException>(value != null, "value != null");
                this.Set(name, value);
            }
        }

        /// <summary>
        /// Gets the value of the option <paramref name="name"/>, or throws if it does not exist.
        /// </summary>
        /// <param name="name">The option name to get.</param>
        /// <returns>The value of the option.</returns>
        /// <exception cref="System.ArgumentNullException">If <paramref name="name"/> is <c>null</c>.</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">if the option does not exist.</exception>
        [Pure]
        public string Get(string name)
        {
            Contract.Requires<System.ArgumentNullException>(name != null, "name != null");
            return this.options[name];
        }

        /// <summary>
        /// Sets the value of the option <paramref name="name"/> to the new <paramref name="value" />.
        /// </summary>
        /// <param name="name">The option name to set.</param>
        /// <param name="value">The new value.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="name"/> or <paramref name="value"/> are <c>null</c>.</exception>
        public void Set(string name, string value)
        {
            Contract.Requires<System.ArgumentNullException>(name != null, "name != null");
            Contract.Requires<System.ArgumentNullException>(value != null, "value != null");
            // Setting an existing name overwrites it instead of adding a duplicate.
            this.options[name] = value;
        }

        /// <summary>
        /// Removes the option with <paramref name="name"/> from this list of options, or fails silently if it did not exist.
        /// </summary>
        /// <param name="name">The option name to remove.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="name"/> is <c>null</c>.</exception>
        public void Remove(string name)
        {
            Contract.Requires<System.ArgumentNullException>(name != null, "name != null");
            // Removing a name that is absent is a no-op.
            this.options.Remove(name);
        }

        /// <summary>
        /// Determines whether the specified option name exists.
        /// </summary>
        /// <param name="name">The name of the option.</param>
        /// <returns><c>true</c> if the specified option name exists; otherwise, <c>false</c>.</returns>
        /// <exception cref="System.ArgumentNullException">If <paramref name="name"/> is <c>null</c>.</exception>
        [Pure]
        public bool Contains(string name)
        {
            Contract.Requires<System.ArgumentNullException>(name != null, "name != null");
            return this.options.ContainsKey(name);
        }

        /// <summary>
        /// Deserialize this object from a JSON token.
        /// </summary>
        /// <param name="root">The JSON token.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="root"/> is <c>null</c>.</exception>
        public void Deserialize(JToken root)
        {
            Contract.Requires<System.ArgumentNullException>(root != null);
            // Existing options are discarded first so the loaded object fully replaces them rather
            // than merging.
            this.options.Clear();
            // The root must be a JSON object; any other token type makes this cast throw.
            var jobject = (JObject)root;
            foreach (var property in jobject.Properties())
            {
                // Add throws on a duplicate name; each property value is cast to a string, so
                // nested objects or arrays fail here.
                this.options.Add(property.Name, (string)property.Value);
            }
        }

        /// <summary>
        /// Serialize this object to a JSON writer.
        /// </summary>
        /// <param name="w">The JSON writer.</param>
        /// <param name="detailLevel">The amount of detail to include.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="w"/> is <c>null</c>.</exception>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<System.ArgumentNullException>(w != null);
            // Written as a flat object of string properties, the same shape Deserialize reads
            // back.
            w.WriteStartObject();
            foreach (var item in this.options)
            {
                w.WritePropertyName(item.Key);
                w.WriteValue(item.Value);
            }

            w.WriteEndObject();
        }

        /// <summary>
        /// Hash the instance of this class using the provided hasher.
        /// It is expected that <see cref="IHashable.Hash"/> is called on the important children of this class
        ///   that need to stay consistent between copies of the same game.
        /// </summary>
        /// <param name="h">The hasher.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="h"/> is <c>null</c>.</exception>
        public void Hash(Hasher h)
        {
            Contract.Requires<System.ArgumentNullException>(h != null);
            // The empire name goes in first so identical options on two different empires hash
            // differently.
            h.Update(this.empire.Name);
            foreach (var kvp in this.options)
            {
                // Key then value, in sorted order: options {a:1, b:2} always feed "a","1","b","2".
                h.Update(kvp.Key);
                h.Update(kvp.Value);
            }
        }
    }
}
