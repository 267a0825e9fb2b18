/*
 * Loads building definitions from a JSON array file into the shared NamedResource<Building> list
 * and answers rule queries about them. LoadAll builds one Building per array element. The private
 * constructor copies each JSON field into a readonly field and resolves custom requirement names
 * against the script scope at that point. After loading, game code reads the exposed properties. A
 * few methods combine a building's data with an Empire or Settlement: production cost after trait
 * discounts, landform placement, obsolescence, and the chain of buildings that name another
 * building as the one they upgrade.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Scripting = Microsoft.Scripting.Hosting;

namespace Empires.Core
{
    public sealed class Building : NamedResource<Building>, IRushable, IQueueable
    {
        private readonly string name;
        private readonly ResourceDictionary maintenanceCost = new ResourceDictionary();
        private readonly ResourceDictionary resourceRequired = new ResourceDictionary();
        private readonly int productionToBuild;
        private readonly ResourceDictionary rushCost = new ResourceDictionary();
        private readonly BuildingRestriction buildRestrictions;
        /// <summary>
        /// Read receives these instances rather than an out parameter, so it fills them in place; a
        /// building without a Values or PercentageValues entry keeps the zeros given here.
        /// </summary>
        private readonly PredicatedSettlementValues values = new PredicatedSettlementValues(0, 0, 0, 0, 0, 0);
        private readonly PredicatedSettlementValues percentageValues = new PredicatedSettlementValues(0, 0, 0, 0, 0, 0);
        private readonly Building upgrades;
        private readonly TechnologyReqTree requiredTechnology = new TechnologyReqTree();
        private readonly ResourceDictionary resourceChangeRequires = new ResourceDictionary();
        private readonly ResourceDictionary resourceChangeProduces = new ResourceDictionary();
        private readonly OnLandform buildOn = new OnLandform();
        private readonly Travelable travelable;
        private readonly Technology obsoletedBy;
        private readonly int defenceValue;
        /// <summary>
        /// Maps each Specialist named in SpecialistsUnlocked to the integer count given for it in
        /// the JSON.
        /// </summary>
        private readonly Dictionary<Specialist, int> specialistsUnlocked = new Dictionary<Specialist, int>();
        private readonly double unitHealRate;
        private readonly int tradeRoutesEnabled;
        private readonly double internationalTradeModifier;
        private readonly double domesticTradeModifier;
        private readonly int militaryStrength;
        private readonly Dictionary<Specialist, int> permanentSpecialists = new Dictionary<Specialist, int>();
        /// <summary>
        /// Holds one delegate per name listed in CustomRequirements. When the key is absent it is
        /// an empty array, so callers can enumerate it without a null check.
        /// </summary>
        private readonly Func<Building, Settlement, bool>[] customRequirements;

        private Building(JToken child)
        {
            // A missing or null Name is the only field that aborts construction. The other reads
            // fall back to the value passed as their last argument or leave the collection as it
            // is.
            name = (string)child["Name"];
            if (name == null)
                throw new EmpiresException("A Building must have a name");
            GameResources.Read(child, "Maintenance", maintenanceCost);
            GameResources.Read(child, "ResourceRequiredToBuild", resourceRequired);
            GameResources.Read(child, "ProductionToBuild", out productionToBuild, 0);
            GameResources.Read(child, "RushCost", rushCost);
            GameResources.ReadEnum(child, "BuildRestrictions", out buildRestrictions, BuildingRestriction.None);
            GameResources.ReadEnum(child, "Travelable", out travelable, Travelable.None);
            GameResources.Read(child, "Values", values);
            GameResources.Read(child, "PercentageValues", percentageValues);
            GameResources.Read(child, "Upgrades", out upgrades, null);
            GameResources.Read(child, "RequiredTechnology", requiredTechnology);
            GameResources.Read(child, "ResourceChangeRequires", resourceChangeRequires);
            GameResources.Read(child, "ResourceChangeProduces", resourceChangeProduces);
            // buildOn can be passed by ref even though it is readonly, because C# allows that
            // inside the constructor.
            GameResources.ReadStruct(child, "BuildOn", ref buildOn);
            GameResources.Read(child, "ObsoletedBy", out obsoletedBy, null);
            GameResources.Read(child, "DefenceValue", out defenceValue, 0);
            GameResources.Read(child, "UnitHealRate", out unitHealRate, 0);
            GameResources.Read(child, "TradeRoutesEnabled", out tradeRoutesEnabled, 0);
            GameResources.Read(child, "InternationalTradeModifier", out internationalTradeModifier, 0);
            GameResources.Read(child, "DomesticTradeModifier", out domesticTradeModifier, 0);
            GameResources.Read(child, "MilitaryStrength", out militaryStrength, 0);

            // Each property name is resolved to a Specialist and its value is cast to int.
            // Dictionary.Add throws if two properties resolve to the same Specialist, and the cast
            // throws when a value cannot be converted.
            JObject specialismsEffects = (JObject)child["SpecialistsUnlocked"];
            if (specialismsEffects != null)
                foreach (var prop in specialismsEffects.Properties())
                    specialistsUnlocked.Add(NamedResource<Specialist>.Obtain(prop.Name), (int)prop.Value);

            JObject permanentSpecialistsJSON = (JObject)child["PermanentSpecialists"];
            if (permanentSpecialistsJSON != null)
                foreach (var prop in permanentSpecialistsJSON.Properties())
                    permanentSpecialists.Add(NamedResource<Specialist>.Obtain(prop.Name), (int)prop.Value);

            // ToArray forces every lookup to happen during construction. The functions must
            // therefore already exist in GameResources.ScriptScope before LoadAll runs, and an
            // unknown name makes GetVariable fail and aborts the load.
            JArray customRequirementsJSON = (JArray)child["CustomRequirements"];
            if (customRequirementsJSON  != null)
                customRequirements = customRequirementsJSON.Values<string>().Select(
                    fnName => GameResources.ScriptScope.GetVariable<Func<Building, Settlement, bool>>(fnName)).ToArray();
            else
                customRequirements = new Func<Building, Settlement, bool>[0];
        }

        /// <summary>
        /// Expects the file to hold a single JSON array. Each element becomes one Building appended
        /// to the inherited items list in file order.
        /// </summary>
        internal static void LoadAll(string location)
        {
            using (var reader = File.OpenText(location))
            using (var jReader = new JsonTextReader(reader))
            {
                var jArray = JArray.Load(jReader);
                foreach (var child in jArray)
                    items.Add(new Building(child));
            }
        }

        public enum BuildingRestriction
        {
            None,
            LocalBuildOnce,
            GlobalBuildOnce
        }

        /// <summary>
        /// Lets a building name be used wherever a Building is expected, resolving it through
        /// Obtain on the already loaded list.
        /// </summary>
        [Pure]
        public static implicit operator Building(string name) => NamedResource<Building>.Obtain(name);

        #region info
        [Pure]
        public override string Name => name;

        [Pure]
        public int UnitsRequired(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null);

            double discount = 1;
            foreach (var trait in empire.Traits)
            {
                double traitDiscount;
                if (trait.PercentageBuildingDiscount.TryGetValue(this, out traitDiscount))
                    discount -= traitDiscount;
            }

            return (int)Math.Ceiling(productionToBuild * discount);
        }

        [Pure]
        public IReadOnlyDictionary<Resource, int> MaintenanceCost => maintenanceCost;

        [Pure]
        public IReadOnlyDictionary<Resource, int> RushCost => rushCost;

        [Pure]
        public TechnologyReqTree RequiredTechnology => requiredTechnology;

        [Pure]
        public Technology ObsoletedBy => obsoletedBy;

        [Pure]
        public IReadOnlyDictionary<Resource, int> ResourceRequired => resourceRequired;

        [Pure]
        public BuildingRestriction BuildRestrictions => buildRestrictions;

        [Pure]
        public Building Upgrades => upgrades;

        [Pure]
        public IReadOnlyDictionary<Specialist, int> SpecialistsUnlocked => specialistsUnlocked;

        [Pure]
        public int Defence => defenceValue;

        [Pure]
        public PredicatedSettlementValues Values => values;

        [Pure]
        public PredicatedSettlementValues PercentageValues => percentageValues;

        [Pure]
        public IReadOnlyDictionary<Resource, int> ResourceChangeRequires => resourceChangeRequires;

        [Pure]
        public IReadOnlyDictionary<Resource, int> ResourceChangeProduces => resourceChangeProduces;

        [Pure]
        public double UnitHealRate => unitHealRate;

        [Pure]
        public int TradeRoutesEnabled => tradeRoutesEnabled;

        [Pure]
        public double InternationalTradeModifier => internationalTradeModifier;

        [Pure]
        public double DomesticTradeModifier => domesticTradeModifier;

        [Pure]
        public Travelable Travelable => travelable;

        [Pure]
        public IReadOnlyDictionary<Specialist, int> PermanentSpecialists => permanentSpecialists;

        [Pure]
        public int MilitaryStrength => militaryStrength;

        [Pure]
        public IEnumerable<Func<Building, Settlement, bool>> CustomRequirements => customRequirements;
        #endregion

        /// <summary>
        /// Checks only the landform rule in buildOn. Restrictions, technology, resources and custom
        /// requirements are not consulted here.
        /// </summary>
        [Pure]
        public bool CanBuildIn(Settlement settlement)
        {
            Contract.Requires<ArgumentNullException>(settlement != null);
            Contract.Requires<ArgumentNullException>(settlement.Location != null);

            return buildOn.Allowed(settlement.Location);
        }

        /// <summary>
        /// Scans every loaded building on each call and returns those whose Upgrades field refers
        /// to this building.
        /// </summary>
        [Pure]
        public IEnumerable<Building> UpgradesTo() =>
            All().Where(building => building.Upgrades == this);

        /// <summary>
        /// Walks the Upgrades links transitively with a worklist, excluding buildings already
        /// queued or visited so a cycle still terminates. Example: if B.Upgrades is A and
        /// C.Upgrades is B, A.UpgradesToAll() returns {B, C}. If A and B name each other, the
        /// result for A is {B, A}, which includes A itself.
        /// </summary>
        [Pure]
        public HashSet<Building> UpgradesToAll()
        {
            var upgradesTo = new HashSet<Building>(UpgradesTo());
            var upgradesToAll = new HashSet<Building>();

            while (upgradesTo.Any())
            {
                var building = upgradesTo.First();

                upgradesTo.Remove(building);
                upgradesToAll.Add(building);
                upgradesTo.UnionWith(building.UpgradesTo().Except(upgradesTo).Except(upgradesToAll));
            }

            return upgradesToAll;
        }

        [Pure]
        public bool IsResourceChanger() =>
            resourceChangeRequires.Count + resourceChangeProduces.Count > 0;

        [Pure]
        public bool IsObsoleteFor(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null);

            return obsoletedBy != null && empire.HasResearched(obsoletedBy);
        }
    }
}
