using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    /// <summary>
    /// Improvement type (farm, mine, road ...) read from one JSON entry and built on a tile by
    /// the units working its ImprovementQueue; looked up by name through NamedResource and
    /// converted implicitly from a string.
    /// </summary>
    public sealed class Improvement : NamedResource<Improvement>, IRushable, IQueueable
    {
        private readonly string name;
        private readonly int productionToBuild;
        private readonly ResourceDictionary resourceRequired = new ResourceDictionary();
        private readonly ResourceDictionary rushCost = new ResourceDictionary();
        private readonly PredicatedTileValues values = new PredicatedTileValues(0, 0, 0, 0);
        private readonly PredicatedTileValues percentageValues = new PredicatedTileValues(0, 0, 0, 0);
        private readonly Improvement upgrades;
        private readonly TechnologyReqTree requiredTechnology = new TechnologyReqTree();
        private readonly Technology obsoletedBy;
        private readonly OnLandform buildOn = new OnLandform();
        private readonly Travelable travelable;
        private readonly int defenceValue;
        private readonly int militaryStrength;
        private readonly double unitHealRate;
        private readonly double percentageMovementCost;
        private readonly bool spreadsIrrigation;
        private readonly Resource resourceProduced;
        private readonly int resourceGain;
        private readonly bool requiresConnectivity;

        private Improvement(JToken child)
        {
            name = (string)child["Name"];
            if (name == null)
                throw new EmpiresException("An Improvement must have a name");
            GameResources.Read(child, "ProductionToBuild", out productionToBuild, 0);
            GameResources.Read(child, "ResourceRequiredToBuild", resourceRequired);
            GameResources.Read(child, "RushCost", rushCost);
            GameResources.Read(child, "Values", values);
            GameResources.Read(child, "PercentageValues", percentageValues);
            GameResources.Read(child, "Upgrades", out upgrades, null);
            GameResources.Read(child, "RequiredTechnology", requiredTechnology);
            GameResources.Read(child, "ObsoletedBy", out obsoletedBy, null);
            GameResources.ReadStruct(child, "BuildOn", ref buildOn);
            GameResources.ReadEnum(child, "Travelable", out travelable, Travelable.None);
            GameResources.Read(child, "DefenceValue", out defenceValue, 0);
            GameResources.Read(child, "MilitaryStrength", out militaryStrength, 0);
            GameResources.Read(child, "UnitHealRate", out unitHealRate, 0);
            GameResources.Read(child, "PercentageMovementCost", out percentageMovementCost, 0);
            GameResources.Read(child, "SpreadsIrrigation", out spreadsIrrigation, false);
            GameResources.Read(child, "ResourceProduced", out resourceProduced, null);
            GameResources.Read(child, "ResourceGain", out resourceGain, 0);
            GameResources.Read(child, "RequiresConnectivity", out requiresConnectivity, false);
        }

        /// <summary>
        /// Appends every entry of the JSON array at location to the shared item list; Upgrades
        /// names an earlier entry.
        /// </summary>
        internal static void LoadAll(string location)
        {
            using (var reader = File.OpenText(location))
            using (var jReader = new JsonTextReader(reader))
            {
                foreach (var child in JArray.Load(jReader))
                    items.Add(new Improvement(child));
            }
        }

        [Pure]
        public static implicit operator Improvement(string name) => NamedResource<Improvement>.Obtain(name);

        #region info
        [Pure]
        public override string Name => name;

        /// <summary>
        /// The improvement build points needed, given by the ImprovementBuildRate of the units
        /// working on it.
        /// </summary>
        [Pure]
        public int UnitsRequired(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null);
            return productionToBuild;
        }

        [Pure]
        public IReadOnlyDictionary<Resource, int> ResourceRequired => resourceRequired;

        [Pure]
        public IReadOnlyDictionary<Resource, int> RushCost => rushCost;

        [Pure]
        public TechnologyReqTree RequiredTechnology => requiredTechnology;

        [Pure]
        public Improvement Upgrades => upgrades;

        [Pure]
        public PredicatedTileValues Values => values;

        [Pure]
        public PredicatedTileValues PercentageValues => percentageValues;

        [Pure]
        public Travelable TravelableFor => travelable;

        [Pure]
        public int Defence => defenceValue;

        [Pure]
        public int MilitaryStrength => militaryStrength;

        [Pure]
        public double UnitHealRate => unitHealRate;

        /// <summary>Percentage points added to the movement cost of a tile: -50 halves it.</summary>
        [Pure]
        public double PercentageMovementCost => percentageMovementCost;

        [Pure]
        public Resource ResourceProduced => resourceProduced;

        [Pure]
        public int ResourceGain => resourceGain;

        /// <summary>True when the tile must be connected to a settlement of its owner to produce.</summary>
        [Pure]
        public bool RequiresConnectivity => requiresConnectivity;
        #endregion

        [Pure]
        public bool CanBuildOn(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null);
            return buildOn.Allowed(tile);
        }

        /// <summary>
        /// A gathered resource comes only from a tile holding it; any other resource is produced
        /// anywhere.
        /// </summary>
        [Pure]
        public bool WillProduceResourceOn(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null);
            return resourceProduced != null &&
                   (resourceProduced.ResourceType != Resource.Type.Gathered || tile.Resource == resourceProduced);
        }

        /// <summary>
        /// Carries irrigation when the improvement itself does, or once the empire (null for an
        /// unowned tile) has researched a technology that enables irrigation spread.
        /// </summary>
        [Pure]
        public bool SpreadsIrrigation(Empire empire) =>
            spreadsIrrigation || (empire != null && empire.Researched.Any(tech => tech.EnablesIrrigationSpread));

        /// <summary>
        /// Direct successors only: every improvement whose Upgrades field points at this one.
        /// </summary>
        [Pure]
        public IEnumerable<Improvement> UpgradesTo() =>
            All().Where(improvement => improvement.Upgrades == this);

        /// <summary>
        /// Transitive closure of UpgradesTo; each improvement is expanded once, so cycles end.
        /// </summary>
        [Pure]
        public HashSet<Improvement> UpgradesToAll()
        {
            var upgradesTo = new HashSet<Improvement>(UpgradesTo());
            var upgradesToAll = new HashSet<Improvement>();

            while (upgradesTo.Any())
            {
                var improvement = upgradesTo.First();

                upgradesTo.Remove(improvement);
                upgradesToAll.Add(improvement);
                upgradesTo.UnionWith(improvement.UpgradesTo().Except(upgradesTo).Except(upgradesToAll));
            }

            return upgradesToAll;
        }

        /// <summary>
        /// False when ObsoletedBy is unset; otherwise obsolete once the empire has researched that
        /// technology.
        /// </summary>
        [Pure]
        public bool IsObsoleteFor(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null);
            return obsoletedBy != null && empire.HasResearched(obsoletedBy);
        }
    }
}
