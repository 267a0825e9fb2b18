/*
 * Loads difficulty settings from a JSON array, keeps them ordered by level, and exposes each one's
 * starting conditions. LoadAll appends one Difficulty per element to the shared NamedResource
 * list. It then sorts that list through CompareTo and rejects the data if two entries share a
 * level.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    public sealed class Difficulty : NamedResource<Difficulty>, IComparable<Difficulty>
    {
        private readonly string name;
        private readonly int level;
        private readonly int maintenanceFreeUnits;
        private readonly IReadOnlyList<Technology> freeTechnologies;
        private readonly ResourceDictionary startingResources = new ResourceDictionary();
        private readonly IReadOnlyList<Relation> innateRelations;

        private Difficulty(JToken child)
        {
            name = (string)child["Name"];
            if (name == null)
                throw new EmpiresException("A Difficulty must have a name");

            // Level defaults to 0, so two entries that both omit Level collide in the distinctness
            // check in LoadAll.
            GameResources.Read(child, "Level", out level, 0);
            GameResources.Read(child, "MaintenanceFreeUnits", out maintenanceFreeUnits, 0);
            GameResources.Read(child, "FreeTechnologies", out freeTechnologies);
            GameResources.Read(child, "StartingResources", startingResources);
            GameResources.Read(child, "InnateRelations", out innateRelations);
        }

        internal new static void LoadAll(string location)
        {
            using (var reader = File.OpenText(location))
            using (var jReader = new JsonTextReader(reader))
            {
                var jArray = JArray.Load(jReader);
                foreach (var child in jArray)
                    items.Add(new Difficulty(child));
            }

            // List.Sort uses CompareTo, leaving All() in ascending level order; for example,
            // levels 3, 1, 2 become 1, 2, 3.
            items.Sort();

            // Compares the number of distinct levels with the number of entries. For example,
            // levels 1, 2, 2 give 2 distinct against 3 entries, which throws.
            if (NamedResource<Difficulty>.All().Select(item => item.level).Distinct().Count() != NamedResource<Difficulty>.All().Count)
                throw new EmpiresException("Require Difficulty levels to be distinct.");
        }

        [Pure]
        public static implicit operator Difficulty(string name) => NamedResource<Difficulty>.Obtain(name);

        [Pure]
        public override string Name => name;

        [Pure]
        public int Level => level;

        [Pure]
        public int MaintenanceFreeUnits => maintenanceFreeUnits;

        [Pure]
        public IReadOnlyList<Technology> FreeTechnologies => freeTechnologies;

        [Pure]
        public ResourceDictionary StartingResources => startingResources;

        [Pure]
        public IReadOnlyList<Relation> InnateRelations => innateRelations;

        [Pure]
        public int CompareTo(Difficulty other)
        {
            return level.CompareTo(other.level);
        }
    }
}
