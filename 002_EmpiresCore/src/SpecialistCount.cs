/*
 * Counts how many people are enlisted as each specialist, treating any specialist without an entry
 * as zero. Amount is the zero-defaulting read and ModifyNumberEnlisted the main write path,
 * dropping an entry once its count falls to zero or below; Except builds on it, while CapAt writes
 * directly. The counts can be hashed, written as a JSON object keyed by specialist name, and read
 * back from the same shape through the string-to-Specialist conversion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Empires.Core.Crypto;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    // Dictionary where default values are assumed as 0.
    public sealed class SpecialistCount : IReadOnlyDictionary<Specialist, int>, IDeserializable, ISerializable, IHashable
    {
        public SpecialistCount()
        {
            container = new Dictionary<Specialist, int>();
        }

        public SpecialistCount(SpecialistCount other)
        {
            Contract.Requires<ArgumentNullException>(other != null, "other != null");
            container = new Dictionary<Specialist, int>(other.container);
        }

        [Pure]
        public int Amount(Specialist specialist)
        {
            Contract.Requires<ArgumentNullException>(specialist != null, "specialist != null");
            return container.TryGetValue(specialist, out var amount) ? amount : 0;
        }

        public void Clear()
        {
            container.Clear();
        }

        public void CapAt(SpecialistCount other)
        {
            Contract.Requires<ArgumentNullException>(other != null, "other != null");
            // Only keys present in other are capped, and specialists missing from other keep their
            // amounts. A cap of 0 writes an explicit zero entry instead of removing the key: 5
            // enlisted against a cap of 0 leaves the key with 0.
            foreach (var specialistPair in other)
            {
                if (Amount(specialistPair.Key) > specialistPair.Value)
                    container[specialistPair.Key] = specialistPair.Value;
            }
        }

        // Changes the number of people enlisted in that category.
        // Assumes that a modification of zero is invalid.
        // Assumes that a single modification is capped at 2 billion.
        // Assumes that a specialist should be removed if they're left to have zero specialists.
        // Returns true if the operation was successful, false if it wasn't.
        public bool ModifyNumberEnlisted(Specialist specialist, int change)
        {
            Contract.Requires<ArgumentNullException>(specialist != null, "specialist != null");
            if (change == 0) return false;

            var original = Amount(specialist);
            // Overflow check: with 2,000,000,000 enlisted and a change of 500,000,000 the sum
            // wraps to a negative number below the original, so the call fails and the count is
            // untouched.
            var target = original + change;
            if (target < original && change > 0)
                return false;
            // Removing more than exist clears the entry: 3 enlisted with a change of -5 gives -2,
            // so the key is removed and true is returned. A negative change for a specialist with
            // no entry returns false, because Remove finds nothing.
            if (target <= 0)
                return container.Remove(specialist);
            container[specialist] = target;
            return true;
        }

        [Pure]
        public SpecialistCount Except(SpecialistCount exceptDict)
        {
            Contract.Requires<ArgumentNullException>(exceptDict != null, "exceptDict != null");

            var res = new SpecialistCount(this);
            // Subtracting through ModifyNumberEnlisted means a specialist whose amount drops to
            // zero or below disappears from the result, and zero entries in exceptDict do nothing
            // because a zero change is rejected.
            foreach (var entry in exceptDict)
                res.ModifyNumberEnlisted(entry.Key, -entry.Value);
            return res;
        }

        #region IReadOnlyDictionary members

        /// <summary>
        /// Count is the total of all enlisted people, not the number of specialists with entries.
        /// </summary>
        [Pure]
        public int Count => container.Values.Sum();

        [Pure]
        public IEnumerable<Specialist> Keys => container.Keys;

        [Pure]
        public IEnumerable<int> Values => container.Values;

        /// <summary>
        /// Unlike Amount, the indexer throws KeyNotFoundException for a specialist without an
        /// entry.
        /// </summary>
        [Pure]
        public int this[Specialist key] => container[key];

        [Pure]
        public bool ContainsKey(Specialist key) => container.ContainsKey(key);

        [Pure]
        public bool TryGetValue(Specialist key, out int value) => container.TryGetValue(key, out value);

        [Pure]
        public IEnumerator<KeyValuePair<Specialist, int>> GetEnumerator() => container.AsEnumerable().GetEnumerator();

        [Pure]
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => container.GetEnumerator();

        #endregion

        #region IHashable members

        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null, "h != null");
            h.UpdateMany(container, s => $"{s.Key.Name}{s.Value}", s => s.Key.Name);
        }

        #endregion

        #region ISerializable members

        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null, "root != null");
            container.Clear();
            var rootChildren = (JObject) root;
            foreach (var s in rootChildren.Properties())
                container.Add((Specialist) s.Name, (int) s.Value);
        }

        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null, "w != null");

            w.WriteStartObject();
            foreach (var pair in container)
            {
                w.WritePropertyName(pair.Key.Name);
                w.WriteValue(pair.Value);
            }
            w.WriteEndObject();
        }

        #endregion

        // Maps Specialists to people enlisted in that category
        private readonly Dictionary<Specialist, int> container;
    }
}
