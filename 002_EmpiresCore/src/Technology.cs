/*
 * Describes a researchable technology loaded from JSON: its base research cost, tile and
 * settlement bonuses, military strength, trade and irrigation flags, the requirement tree that
 * gates it and the technologies that make it cheaper. UnitsRequired turns the base cost into an
 * empire-specific cost using two factors from GameResources.Config, applied once for each of the
 * empire's researched technologies listed in CostReducedBy and once for each peaceful empire that
 * already knows this technology. LoadAll adds one Technology per element of a top-level JSON array
 * to the items collection from NamedResource.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using Empires.Utils.Numeric;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    public sealed class Technology : NamedResource<Technology>, IQueueable
    {
        [Pure]
        public static implicit operator Technology(string name) => Obtain(name);

        [Pure]
        public override string Name => name;

        [Pure]
        public int UnitsRequired(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null, nameof(empire));
            var techReduceFactor = (double) GameResources.Config["TechnologyCostReduceModifier"];
            var otherKnownReduceFactor = (double) GameResources.Config["TechnologyOtherResearchedCostModifier"];
            var diminishing = 1.0;
            var diffuse = 1.0;
            foreach (var tech in empire.Researched)
            {
                if (CostReducedBy.Contains(tech))
                    diminishing -= techReduceFactor;
            }
            foreach (var other in empire.Diplomacy.Peaceful())
            {
                if (other.HasResearched(this))
                    diffuse -= otherKnownReduceFactor;
            }
            // Both multipliers are clamped between their factor and 1, so the cost cannot fall
            // below that floor however many reductions apply. With factors 0.25 and 0.5, two
            // reducing techs and one peaceful empire knowing it, both multipliers are 0.5 and 90
            // points becomes 22.5; five reducing techs would give -0.25, clamped back to 0.25.
            diminishing = diminishing.Clamp(techReduceFactor , 1);
            diffuse = diffuse.Clamp(otherKnownReduceFactor, 1);
            // The product is rounded up, so 22.5 costs 23 units.
            return (int) Math.Ceiling(diminishing * diffuse * pointsToResearch);
        }

        [Pure]
        public bool IsUnresearchable => isUnresearchable;

        [Pure]
        public bool IsTradeable => isTradeable;

        [Pure]
        public TechnologyReqTree RequiredTechnology => requiredTechnology;

        [Pure]
        public bool EnablesTrade => enablesTrade;

        [Pure]
        public PredicatedTileValues Values => values;

        [Pure]
        public PredicatedTileValues PercentageValues => percentageValues;

        [Pure]
        public PredicatedSettlementValues SettlementValues => settlementValues;

        [Pure]
        public PredicatedSettlementValues SettlementPercentageValues => settlementPercentageValues;

        [Pure]
        public int MilitaryStrength => militaryStrength;

        [Pure]
        public bool EnablesIrrigationSpread => enablesIrrigationSpread;

        [Pure]
        public IReadOnlyList<Technology> CostReducedBy => costReducedBy;

        private readonly string name;
        private readonly int pointsToResearch;
        private readonly bool isUnresearchable;
        private readonly bool isTradeable;
        private readonly bool enablesTrade;
        private readonly bool enablesIrrigationSpread;
        private readonly int militaryStrength;

        private readonly PredicatedTileValues values = new PredicatedTileValues(0, 0, 0, 0);
        private readonly PredicatedTileValues percentageValues = new PredicatedTileValues(0, 0, 0, 0);
        private readonly PredicatedSettlementValues settlementValues = new PredicatedSettlementValues(0, 0, 0, 0, 0, 0);
        private readonly PredicatedSettlementValues settlementPercentageValues = new PredicatedSettlementValues(0, 0, 0, 0, 0, 0);
        /// <summary>
        /// Parts read through GameResources.Read are filled in place, so anything it leaves unset
        /// keeps these zero values and the always-true requirement.
        /// </summary>
        private readonly TechnologyReqTree requiredTechnology = new TechnologyReqTree();
        private readonly IReadOnlyList<Technology> costReducedBy;

        private Technology(JToken child)
        {
            name = (string) child["Name"];
            if (name == null)
                throw new EmpiresException("A Technology must have a name");
            // Points is cast directly with no fallback, unlike the flags below; IsTradeable is the
            // one flag that defaults to true.
            pointsToResearch = (int) child["Points"];
            GameResources.Read(child, "Values", values);
            GameResources.Read(child, "PercentageValues", percentageValues);
            GameResources.Read(child, "SettlementValues", settlementValues);
            GameResources.Read(child, "SettlementPercentageValues", settlementPercentageValues);
            GameResources.Read(child, "RequiredTechnology", requiredTechnology);
            GameResources.Read(child, "IsUnresearchable", out isUnresearchable, false);
            GameResources.Read(child, "IsTradeable", out isTradeable, true);
            GameResources.Read(child, "EnablesTrade", out enablesTrade, false);
            GameResources.Read(child, "MilitaryStrength", out militaryStrength, 0);
            GameResources.Read(child, "EnablesIrrigationSpread", out enablesIrrigationSpread, false);
            GameResources.Read(child, "CostReducedBy", out costReducedBy);
        }

        internal static void LoadAll(string location)
        {
            using (var file = File.OpenText(location))
            using (var reader = new JsonTextReader(file))
            {
                var arrayJson = JArray.Load(reader);
                foreach (var child in arrayJson)
                    items.Add(new Technology(child));
            }
        }
    }
}
