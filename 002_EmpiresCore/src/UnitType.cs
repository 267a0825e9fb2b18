/*
 * Defines unit types loaded from a JSON array and adds them to the shared items collection in
 * reversed array order. Each type holds combat, movement, cost and upgrade data. Its resource
 * costs and technology requirements live in ResourceDictionary and TechnologyReqTree instances
 * that are created with the fields and then filled by the reader rather than replaced. Upgrade
 * links are stored forward only, in upgradesTo, and UpgradesFrom recovers the reverse links by
 * scanning every loaded type. Obsolescence depends on an empire: a type becomes obsolete once that
 * empire has researched obsoletedBy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core {
	public sealed class UnitType : NamedResource<UnitType>, IRushable, IQueueable {
		private readonly string name;
		private readonly UnitClass unitClass;
		private readonly int strength;
		private readonly int experience;
		/// <summary>
		/// These containers are created here and passed to GameResources.Read without out, so they
		/// must already exist when the constructor fills them.
		/// </summary>
		private readonly ResourceDictionary maintenanceCost = new ResourceDictionary();
		private readonly ResourceDictionary resourceRequired = new ResourceDictionary();
		private readonly int productionToTrain;
		private readonly ResourceDictionary rushCost = new ResourceDictionary();
		private readonly TechnologyReqTree requiredTechnology = new TechnologyReqTree();
		private readonly Technology obsoletedBy;
		private readonly IReadOnlyList<UnitType> upgradesTo;
		private readonly IReadOnlyList<UnitPromotion> initialPromotions;
		private readonly int maximumMovement;
		private readonly int visibleDistance;
		private readonly int numberOfUnitsCanCarry;
		private readonly int range;
		private readonly int settlementBombardDamage;
		private readonly double improvementBuildRate;

		[Pure]
		public static implicit operator UnitType(string name) {
			return Obtain(name);
		}

		[Pure]
		public override string Name { get { return name; } }

		[Pure]
		public int UnitsRequired(Empire empire) {
			Contract.Requires<ArgumentNullException>(empire != null, "empire");

			// Returns productionToTrain for every empire; the argument is only null-checked.
			return productionToTrain;
		}

		[Pure]
		public int Experience { get { return experience; } }

		[Pure]
		public IReadOnlyDictionary<Resource, int> RushCost { get { return rushCost; } }

		[Pure]
		public TechnologyReqTree RequiredTechnology { get { return requiredTechnology; } }

		[Pure]
		public IReadOnlyDictionary<Resource, int> ResourceRequired { get { return resourceRequired; } }

		[Pure]
		public UnitClass Class { get { return unitClass; } }

		[Pure]
		public int NumberOfUnitsCanCarry { get { return numberOfUnitsCanCarry; } }

		[Pure]
		public IReadOnlyDictionary<Resource, int> MaintenanceCost { get { return maintenanceCost; } }

		/// <summary>
		/// Stored as an int and widened to double here.
		/// </summary>
		[Pure]
		public double Strength { get { return strength; } }

		[Pure]
		public IEnumerable<UnitType> UpgradesTo { get { return upgradesTo; } }

		[Pure]
		public IEnumerable<UnitPromotion> InitialPromotions { get { return initialPromotions; } }

		[Pure]
		public int MaximumMovement { get { return maximumMovement; } }

		[Pure]
		public Technology ObsoletedBy { get { return obsoletedBy; } }

		[Pure]
		public double ImprovementBuildRate { get { return improvementBuildRate; } }

		[Pure]
		public int Range { get { return range; } }

		[Pure]
		public IEnumerable<UnitType> UpgradesFrom() {
			// Linear scan over all types: when A lists B in UpgradesTo, B.UpgradesFrom() yields A.
			return All().Where(type => type.upgradesTo.Contains(this));
		}

		[Pure]
		public bool IsObsoleteFor(Empire empire) {
			Contract.Requires<ArgumentNullException>(empire != null, "empire");

			// With no ObsoletedBy technology the type is never obsolete, whatever the empire has
			// researched.
			return obsoletedBy != null && empire.HasResearched(obsoletedBy);
		}

		[Pure]
		public bool CanBombardSettlement() {
			// Any nonzero damage, including a negative value, counts as able to bombard.
			return settlementBombardDamage != 0;
		}

		private UnitType(JToken child) {
			var name = (string)child["Name"];
			// Class is checked before the name is stored, and a missing Name is not rejected; a
			// null name simply appears empty in the exception text.
			GameResources.Read(child, "Class", out unitClass, null);
			if (unitClass == null)
				throw new EmpiresException("A UnitType (" + name + ") cannot have no UnitClass");
			this.name = name;

			GameResources.Read(child, "Strength", out strength, 0);
			GameResources.Read(child, "Experience", out experience, 0);

			GameResources.Read(child, "MaintenanceCost", maintenanceCost);
			GameResources.Read(child, "ResourceRequiredToTrain", resourceRequired);
			GameResources.Read(child, "ProductionToTrain", out productionToTrain, 0);
			GameResources.Read(child, "RushCost", rushCost);

			GameResources.Read(child, "ObsoletedBy", out obsoletedBy, null);
			GameResources.Read(child, "UpgradesTo", out upgradesTo);
			GameResources.Read(child, "InitialPromotions", out initialPromotions);

			GameResources.Read(child, "MaximumMovement", out maximumMovement, 0);
			GameResources.Read(child, "VisibleDistance", out visibleDistance, 0);

			GameResources.Read(child, "NumberOfUnitsCanCarry", out numberOfUnitsCanCarry, 0);
			GameResources.Read(child, "Range", out range, 0);

			GameResources.Read(child, "SettlementBombardDamage", out settlementBombardDamage, 0);

			GameResources.Read(child, "RequiredTechnology", requiredTechnology);
			GameResources.Read(child, "ImprovementBuildRate", out improvementBuildRate, 0);
		}

		internal static void LoadAll(string location) {
			using (var reader = File.OpenText(location)) {
				using (var jsonReader = new JsonTextReader(reader)) {
					var jArray = JArray.Load(jsonReader);

					// reverse order so first is first
					foreach (var child in jArray.Reverse()) {
						items.Add(new UnitType(child));
					}
				}
			}
		}
	}
}
