/*
 * Describes unit promotions loaded from a JSON array, one per element, into the shared items
 * collection. Each promotion may name a prerequisite through Requires, and LeadsTo follows that
 * link in the other direction by scanning every promotion returned by All() for one whose
 * prerequisite is this one. IsEffectiveAgainst combines a unit-class membership test with
 * IsEffectiveOn, which asks the ApplyOn landform filter whether the unit's tile qualifies. The
 * remaining fields are numeric modifiers, read with explicit defaults of 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;

namespace Empires.Core {
	/// <summary>
	/// A unit can have promotions based on experience etc.
	/// </summary>
	public sealed class UnitPromotion : NamedResource<UnitPromotion> {
		private readonly string name;
		private readonly int experienceRequired;
		private readonly UnitPromotion requires;
		private readonly IReadOnlyList<UnitClass> effectiveAgainst;
		private readonly IReadOnlyList<UnitClass> appliesTo;
		private readonly Building freeFrom;
		/// <summary>
		/// Starts as the struct's default value and is passed by ref to ReadStruct, so the reader
		/// can overwrite it when ApplyOn is present.
		/// </summary>
		private readonly OnLandform applyOn = default(OnLandform);
		private readonly int visibilityIncrease;
		private readonly double firstStrike;
		private readonly double settlementStrength;
		private readonly double attack;
		private readonly double defence;
		private readonly double healRate;
		private readonly double distantHealRate;

		[Pure]
		public static implicit operator UnitPromotion(string name) {
			return Obtain(name);
		}

		[Pure]
		public override string Name { get { return name; } }

		[Pure]
		public int ExperienceRequired { get { return experienceRequired; } }

		[Pure]
		public UnitPromotion Requires { get { return requires; } }

		[Pure]
		public IEnumerable<UnitClass> AppliesTo { get { return appliesTo; } }

		[Pure]
		public IEnumerable<UnitClass> EffectiveAgainst { get { return effectiveAgainst; } }

		[Pure]
		public Building FreeFrom { get { return freeFrom; } }
		[Pure]
		public OnLandform ApplyOn { get { return applyOn; } }

		[Pure]
		public int VisibilityIncrease { get { return visibilityIncrease; } }

		[Pure]
		public double FirstStrike { get { return firstStrike; } }

		[Pure]
		public double SettlementStrength { get { return settlementStrength; } }

		[Pure]
		public double Attack { get { return attack; } }

		[Pure]
		public double Defence { get { return defence; } }

		[Pure]
		public double HealRate { get { return healRate; } }

		[Pure]
		public double DistantHealRate { get { return distantHealRate; } }

		[Pure]
		public UnitPromotion LeadsTo() {
			// Returns the first promotion whose Requires equals this one, or null when none does;
			// if several promotions share this prerequisite, only the first in All() order is
			// returned.
			return All().FirstOrDefault((promotion) => {
				return promotion.Requires == this;
			});
		}

		[Pure]
		public bool IsEffectiveAgainst(Unit unit) {
			Contract.Requires<ArgumentNullException>(unit != null, "unit");

			// Both tests must pass: a unit whose class is listed but which stands on a tile
			// rejected by applyOn is not a valid target.
			return EffectiveAgainst.Contains(unit.Type.Class) && IsEffectiveOn(unit.Location);
		}

		[Pure]
		public bool IsEffectiveOn(Tile tile) {
			Contract.Requires<ArgumentNullException>(tile != null, "tile");

			return applyOn.Allowed(tile);
		}

		private UnitPromotion(JToken child) {
			var name = (string)child["Name"];
			if (name == null) throw new EmpiresException("A UnitPromotion must have a name");
			this.name = name;

			// Scalar and reference fields are read with explicit defaults of 0 or null that apply
			// when the reader supplies no value.
			GameResources.Read(child, "ExperienceRequired", out experienceRequired, 0);
			GameResources.Read(child, "Requires", out requires, null);
			GameResources.Read(child, "FreeFrom", out freeFrom, null);
			GameResources.Read(child, "EffectiveAgainst", out effectiveAgainst);
			GameResources.Read(child, "AppliesTo", out appliesTo);
			GameResources.Read(child, "VisibilityIncrease", out visibilityIncrease, 0);
			GameResources.Read(child, "FirstStrike", out firstStrike, 0);
			GameResources.Read(child, "SettlementStrength", out settlementStrength, 0);
			GameResources.Read(child, "Attack", out attack, 0);
			GameResources.Read(child, "Defence", out defence, 0);
			GameResources.Read(child, "HealRate", out healRate, 0);
			GameResources.Read(child, "DistantHealRate", out distantHealRate, 0);
			GameResources.ReadStruct(child, "ApplyOn", ref applyOn);
		}

		internal static void LoadAll(string location) {
			using (var reader = File.OpenText(location)) {
				using (var jsonReader = new JsonTextReader(reader)) {
					var jArray = JArray.Load(jsonReader);

					// Elements are added in file order, and a constructor exception for a nameless
					// entry aborts the rest of the file.
					foreach (var child in jArray) {
						items.Add(new UnitPromotion(child));
					}
				}
			}
		}
	}
}
