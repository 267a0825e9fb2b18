/*
 * Stores one integer amount for each loaded resource in a fixed array, indexed by the resource's
 * position in the global resource list. Because a slot exists for every resource in that list,
 * ContainsKey always reports true and enumeration yields every resource, zero amounts included.
 * The amounts can be fed to a Hasher in list order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Empires.Core.Crypto;

namespace Empires.Core
{
    public sealed class ResourceDictionary : IReadOnlyDictionary<Resource, int>, IHashable
    {
        private readonly int[] amount;

        public ResourceDictionary()
        {
            // The size is fixed here, so a dictionary should be created after resources are
            // loaded. A resource added to the list later would have an index past the end of this
            // array.
            amount = new int[NamedResource<Resource>.All().Count];
        }

        [Pure]
        public IEnumerable<Resource> Keys
        {
            get { return NamedResource<Resource>.All(); }
        }

        [Pure]
        public IEnumerable<int> Values
        {
            get { return amount; }
        }

        public int this[Resource key]
        {
            [Pure]
            get
            {
                if (key == null)
                {
                    throw new ArgumentNullException("key");
                }
                return amount[Index(key)];
            }
            set
            {
                if (key == null)
                {
                    throw new ArgumentNullException("key");
                }
                amount[Index(key)] = value;
            }
        }

        /// <summary>
        /// Returns true for any argument, even null or a resource that is not in the list.
        /// </summary>
        [Pure]
        public bool ContainsKey(Resource key)
        {
            return true;
        }

        [Pure]
        public bool TryGetValue(Resource key, out int value)
        {
            // A null or unknown key throws from the indexer instead of returning false.
            value = this[key];
            return true;
        }

        /// <summary>
        /// Searches the global list linearly with ==, so each lookup takes longer as the number of
        /// resources grows. A key not in the list throws KeyNotFoundException.
        /// </summary>
        [Pure]
        private static int Index(Resource key)
        {
            var resources = NamedResource<Resource>.All();
            for (int index = 0, l = resources.Count; index != l; ++index)
            {
                if (resources[index] == key)
                {
                    return index;
                }
            }
            throw new KeyNotFoundException("Could not find " + key.Name);
        }

        [Pure]
        public int Count
        {
            // Counts every slot, not only the non-zero amounts.
            get { return amount.Length; }
        }

        [Pure]
        public IEnumerator<KeyValuePair<Resource, int>> GetEnumerator()
        {
            var resources = NamedResource<Resource>.All();
            for (int index = 0, l = amount.Length; index != l; ++index)
            {
                // Pairs each position in the global list with the same slot, so enumeration
                // follows the list's order.
                yield return KeyValuePair.Create(resources[index], amount[index]);
            }
        }

        [Pure]
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Clear()
        {
            for (int index = 0, l = amount.Length; index != l; ++index)
            {
                amount[index] = 0;
            }
        }

        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);
            // Amounts are hashed in index order, so equal amounts give equal input only for
            // dictionaries built against the same resource list.
            h.UpdateMany(amount);
        }
    }
}
