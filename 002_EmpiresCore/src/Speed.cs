/*
 * Defines a game speed loaded from JSON: a numeric Value used for ordering, and three functions
 * read from the same entry that map a turn to a year, a turn to an era label and a population to a
 * settlement growth requirement. LoadAll adds one Speed per element of a top-level JSON array,
 * sorts the items collection and then insists that no two speeds share a Value.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    public sealed class Speed : NamedResource<Speed>, IComparable<Speed>
    {
        [Pure]
        public static implicit operator Speed(string name) => Obtain(name);

        [Pure]
        public override string Name => name;

        [Pure]
        public int Value => value;

        public int ConvertTurnToYear(int turn) => convertTurnToYear(turn);

        public string ConvertTurnToEra(int turn) => convertTurnToEra(turn);

        public double SettlementGrowthRequirement(int population) => settlementGrowthReq(population);

        /// <summary>
        /// Speeds compare by Value alone, so sorting puts them in ascending Value order.
        /// </summary>
        [Pure]
        public int CompareTo(Speed other) => value.CompareTo(other.value);

        private readonly string name;
        private readonly int value;
        private readonly Func<int, int> convertTurnToYear;
        private readonly Func<int, string> convertTurnToEra;
        private readonly Func<int, double> settlementGrowthReq;

        private Speed(JToken child)
        {
            name = (string) child["Name"];
            if (name == null) throw new EmpiresException("A Speed must have a name");
            GameResources.Read(child, "Value", out value, 0);
            GameResources.Read(child, "ConvertTurnToYear", out convertTurnToYear);
            GameResources.Read(child, "ConvertTurnToEra", out convertTurnToEra);
            GameResources.Read(child, "SettlementGrowthRequirement", out settlementGrowthReq);
        }

        internal static void LoadAll(string location)
        {
            using (var file = File.OpenText(location))
            using (var reader = new JsonTextReader(file))
            {
                var arrayJson = JArray.Load(reader);
                foreach (var child in arrayJson)
                    items.Add(new Speed(child));
            }
            items.Sort();

            // Not the best emergency error handler, but won't get called during gameplay.
            if (All().Select(item => item.value).Distinct().Count() != All().Count)
                throw new EmpiresException("Require Speed values to be distinct.");
        }
    }
}
