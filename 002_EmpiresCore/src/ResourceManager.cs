/*
 * Keeps an integer amount for each Resource and lets callers add, subtract with a shortfall check,
 * and test whether amounts suffice, singly or for a whole dictionary of costs. The batch Minus
 * checks every entry before subtracting any. Serialize writes a JSON object of resource name to
 * amount, and Deserialize rebuilds the amounts from such an object. Hash passes the whole
 * dictionary to the hasher.
 */
using Empires.Core.Crypto;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.Contracts;

namespace Empires.Core
{
    public sealed class ResourceManager : IDeserializable, ISerializable, IHashable
    {
        private readonly ResourceDictionary amount;

        public ResourceManager()
        {
            amount = new ResourceDictionary();
        }

        [Pure]
        public IReadOnlyDictionary<Resource, int> Amount()
        {
            return amount;
        }

        [Pure]
        public int Amount(Resource resource)
        {
            Contract.Requires<ArgumentNullException>(resource != null);
            return amount[resource];
        }

        public void Add(Resource resource, int value)
        {
            Contract.Requires<ArgumentNullException>(resource != null);
            // Reads the current amount and stores the sum, with no sufficiency check, unlike
            // Minus.
            amount[resource] = amount[resource] + value;
        }

        public void Add(IReadOnlyDictionary<Resource, int> values)
        {
            Contract.Requires<ArgumentNullException>(values != null);
            Contract.Requires<ArgumentNullException>(!(values.Keys.Contains(null)));
            foreach (var entry in values)
            {
                Add(entry.Key, entry.Value);
            }
        }

        public void Minus(Resource resource, int value)
        {
            Contract.Requires<ArgumentNullException>(resource != null);
            // With 5 held, Minus(r, 7) throws and leaves 5, while Minus(r, 3) leaves 2.
            if (!Enough(resource, value))
            {
                throw new EmpiresException("Not enough of " + resource.Name + " require " + value + " have " + amount[resource] + "!");
            }
            else
            {
                amount[resource] = amount[resource] - value;
            }
        }

        public void Minus(IReadOnlyDictionary<Resource, int> values)
        {
            Contract.Requires<ArgumentNullException>(values != null);
            Contract.Requires<ArgumentNullException>(!(values.Keys.Contains(null)));
            // The whole batch is checked before the loop, so one short entry stops the call before
            // any other entry is subtracted.
            Contract.Requires<EmpiresException>(Enough(values), "Not enough resources!");
            foreach (var entry in values)
            {
                // Each entry is checked again by the single-resource Minus before it is
                // subtracted.
                Minus(entry.Key, entry.Value);
            }
        }

        [Pure]
        public bool Enough(Resource resource, int value)
        {
            Contract.Requires<ArgumentNullException>(resource != null);
            return amount[resource] >= value;
        }

        [Pure]
        public bool Enough(KeyValuePair<Resource, int> entry)
        {
            return Enough(entry.Key, entry.Value);
        }

        [Pure]
        public bool Enough(IReadOnlyDictionary<Resource, int> values)
        {
            Contract.Requires<ArgumentNullException>(values != null);
            Contract.Requires<ArgumentNullException>(!(values.Keys.Contains(null)));
            // The method group binds to the KeyValuePair overload. All stops at the first short
            // entry and returns true for an empty dictionary.
            return values.All(Enough);
        }

        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null);
            // Clearing first keeps resources that are missing from the JSON from holding their old
            // amounts.
            amount.Clear();
            // The root must be a JObject, and each property value must convert to int.
            foreach (JProperty prop in ((JObject)root).Properties())
            {
                amount[NamedResource<Resource>.Obtain(prop.Name)] = (int)prop.Value;
            }
        }

        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);
            w.WriteStartObject();
            foreach (var entry in amount)
            {
                // Zero and negative amounts are not written.
                if (entry.Value > 0)
                {
                    w.WritePropertyName(entry.Key.Name);
                    w.WriteValue(entry.Value);
                }
            }
            w.WriteEndObject();
        }

        [Pure]
        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);
            h.Update(amount);
        }
    }
}
