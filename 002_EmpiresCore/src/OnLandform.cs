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
    /// <summary>
    /// The landscapes something may stand on: where settlements may be founded, buildings built,
    /// unit classes move and promotions apply. In JSON it is a list of landscape names or "All".
    /// The default allows nothing.
    /// </summary>
    public struct OnLandform : IDeserializable, ISerializable, IHashable
    {
        /// <summary>
        /// Sorted, distinct landscape names; null allows nothing. Never changed in place, so
        /// copies of the struct do not share changes.
        /// </summary>
        private string[] landscapes;

        private OnLandform(IEnumerable<string> names)
        {
            landscapes = names.Distinct().OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        [Pure]
        public bool Allowed(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null);
            return landscapes != null && Array.BinarySearch(landscapes, tile.Landscape.Name, StringComparer.Ordinal) >= 0;
        }

        /// <summary>Allows every loaded landscape, or none.</summary>
        public void SetTo(bool allowed)
        {
            landscapes = allowed ? new OnLandform(NamedResource<Landscape>.All().Select(l => l.Name)).landscapes : null;
        }

        /// <summary>Allows what either side allows.</summary>
        [Pure]
        public static OnLandform operator |(OnLandform left, OnLandform right) =>
            new OnLandform(left.Names.Union(right.Names));

        /// <summary>Allows what both sides allow.</summary>
        [Pure]
        public static OnLandform operator &(OnLandform left, OnLandform right) =>
            new OnLandform(left.Names.Intersect(right.Names));

        private IEnumerable<string> Names => landscapes ?? Enumerable.Empty<string>();

        public void Deserialize(JToken root)
        {
            GameResources.Read(root, out IReadOnlyList<Landscape> allowed);
            landscapes = new OnLandform(allowed.Select(l => l.Name)).landscapes;
        }

        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);
            w.WriteStartArray();
            foreach (string name in Names)
                w.WriteValue(name);
            w.WriteEndArray();
        }

        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);
            h.UpdateMany(Names);
        }
    }
}
