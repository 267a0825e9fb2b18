/*
 * Defines named resources loaded from a JSON array, each with a kind, tile values and an optional
 * revealing technology, and provides arithmetic on resource amounts. Minus and Add return a new
 * ResourceDictionary built from a copy of left, leaving both inputs unchanged. Minus refuses any
 * subtraction that would go below zero. Visibility is decided per empire by whether it has
 * researched the revealing technology.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    public sealed class Resource : NamedResource<Resource>
    {
        /// <summary>
        /// Inside this class, Type names this enum rather than System.Type.
        /// </summary>
        public enum Type
        {
            None,
            Gathered,
            Produced,
        }

        #region Resource Logic

        private readonly string name;
        private readonly string units;
        /// <summary>
        /// Starts at all zeros. The constructor passes this same object to GameResources.Read
        /// instead of assigning the field.
        /// </summary>
        private readonly TileValues values = new TileValues(0, 0, 0, 0);
        private readonly Type type;
        private readonly Technology revealedBy;

        [Pure]
        public static implicit operator Resource(string name)
        {
            return Obtain(name);
        }

        [Pure]
        public static ResourceDictionary Minus(IReadOnlyDictionary<Resource, int> left, IReadOnlyDictionary<Resource, int> right)
        {
            var clone = new ResourceDictionary();
            // The result starts as left, so resources missing from right keep left's amount.
            foreach (var pair in left)
                clone[pair.Key] = pair.Value;
            foreach (var pair in right)
            {
                // Every entry in right is checked, including zero amounts. For example, left 10
                // and right 4 leave 6, while right 12 throws and the partly filled clone is
                // discarded.
                if (left[pair.Key] >= right[pair.Key])
                {
                    clone[pair.Key] = left[pair.Key] - right[pair.Key];
                }
                else
                {
                    throw new EmpiresException("Not enough resources for " + pair.Key.Name + ", left:" + left[pair.Key] + ", right:" + right[pair.Key] + "!");
                }
            }
            return clone;
        }

        [Pure]
        public static ResourceDictionary Add(IReadOnlyDictionary<Resource, int> left, IReadOnlyDictionary<Resource, int> right)
        {
            var clone = new ResourceDictionary();
            foreach (var pair in left)
                clone[pair.Key] = pair.Value;
            foreach (var pair in right)
            {
                // The += relies on the clone already holding left's amount in that slot. For
                // example, left 3 and right 4 give 7.
                clone[pair.Key] += pair.Value;
            }
            return clone;
        }
        #endregion Resource Logic

        #region Resource Properties

        [Pure]
        public override string Name
        {
            get { return name; }
        }

        [Pure]
        public TileValues Values
        {
            get { return values; }
        }

        [Pure]
        public Type ResourceType
        {
            get { return type; }
        }

        [Pure]
        public bool IsVisibleFor(Empire empire)
        {
            // With no revealing technology, the resource is visible to everyone, even a null
            // empire. Otherwise a null empire never sees it.
            return revealedBy == null || (empire != null && empire.HasResearched(revealedBy));
        }
        #endregion Resource Properties

        #region Resource Construction and Loading

        private Resource(JToken child)
        {
            name = (string)child["Name"];
            if (name == null)
            {
                throw new EmpiresException("A Resource must have a name");
            }

            // A missing Type defaults to None, and a missing RevealedBy defaults to null, which
            // makes the resource visible to every empire.
            GameResources.ReadEnum(child, "Type", out type, Type.None);
            GameResources.Read(child, "Units", out units, "");
            GameResources.Read(child, "RevealedBy", out revealedBy, null);
            GameResources.Read(child, "Values", values);
        }

        internal static void LoadAll(string location)
        {
            using (var file = File.OpenText(location))
            using (var reader = new JsonTextReader(file))
            {
                var jlist = JArray.Load(reader);
                foreach (var child in jlist)
                {
                    items.Add(new Resource(child));
                }
            }
        }
        #endregion Resource Construction and Loading
    }
}
