/*
 * Defines unit missions loaded from a JSON array file: LoadAll builds one UnitMission per array
 * element and adds it to the shared items collection. The implicit string conversion passes a name
 * to Obtain. Each mission carries a turn length, flags, and two delegates read from the same JSON
 * element. Callers may ask CanPerform, and Perform repeats that same check before it runs the
 * action.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Empires.Core {
	/// <summary>
	/// Units have Missions which are Performed each turn.
	/// </summary>
	public sealed class UnitMission : NamedResource<UnitMission> {
		private readonly string name;
		private readonly int length;
		/// <summary>
		/// Set only when the JSON Length is exactly -1, in which case length is also pinned to
		/// Int32.MaxValue.
		/// </summary>
		private readonly bool lastsForever;
		private readonly bool incremental;
		private readonly bool improvementBuild;

		private readonly Func<Unit, Tile, bool> predicate;
		private readonly Action<Unit, Tile> perform;

		[Pure]
		public static implicit operator UnitMission(string name) {
			return Obtain(name);
		}

		[Pure]
		public override string Name { get { return name; } }

		[Pure]
		public int Length { get { return length; } }

		[Pure]
		public bool LastsForever { get { return lastsForever; } }

		[Pure]
		public bool Incremental { get { return incremental; } }

		[Pure]
		public bool ImprovementBuild { get { return improvementBuild; } }

		[Pure]
		public bool CanPerform(Unit unit, Tile tile) {
			Contract.Requires<ArgumentNullException>(unit != null);
			Contract.Requires<ArgumentNullException>(tile != null);

			// True only when an action exists and either no predicate was configured or the
			// predicate accepts this unit and tile, so a mission with no Perform entry can never
			// run.
			return (predicate == null || predicate(unit, tile)) && perform != null;
		}

		[Pure]
		public void Perform(Unit unit, Tile tile) {
			Contract.Requires<ArgumentNullException>(unit != null);
			Contract.Requires<ArgumentNullException>(tile != null);

			// A mission that fails the check is skipped silently, so the caller gets no signal
			// that nothing happened.
			if (CanPerform(unit, tile))
				perform(unit, tile);
		}

		private UnitMission(JToken child) {
			var name = (string)child["Name"];
			if (name == null) throw new EmpiresException("A UnitMission must have a name");
			this.name = name;

			// Examples: Length 3 gives length 3 and lastsForever false; Length -1 gives
			// Int32.MaxValue and true; a missing Length gives 0 and false.
			var length = child["Length"];
			if (length != null) {
				if ((int)length == -1) {
					this.lastsForever = true;
					this.length = Int32.MaxValue;
				}
				else {
					this.lastsForever = false;
					this.length = (int)length;
				}
			}
			else {
				this.length = 0;
				this.lastsForever = false;
			}

			GameResources.Read(child, "Incremental", out incremental, false);
			GameResources.Read(child, "Predicate", out predicate);
			GameResources.Read(child, "Perform", out perform);
			GameResources.Read(child, "ImprovementBuild", out improvementBuild, false);
		}

		internal static void LoadAll(string location) {
			using (var reader = File.OpenText(location)) {
				using (var jsonReader = new JsonTextReader(reader)) {
					var jArray = JArray.Load(jsonReader);

					// An element that throws, such as one without a Name, stops the loop and
					// leaves the missions before it already added.
					foreach (var child in jArray) {
						items.Add(new UnitMission(child));
					}
				}
			}
		}
	}
}
