/*
 * Loads victory conditions from a JSON array file into the shared NamedResource list, reading each
 * entry's name, description, win predicate and progress function. Names convert implicitly to the
 * matching loaded condition.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.Contracts;
using System.IO;

namespace Empires.Core {
	public sealed class VictoryCondition : NamedResource<VictoryCondition> {

		readonly string name;
		readonly string description;
		readonly Func<Empire, bool> predicate;
		readonly Func<Empire, double> progress;

		[Pure]
		public static implicit operator VictoryCondition(string name) => NamedResource<VictoryCondition>.Obtain(name);

		[Pure]
		public override string Name => name;

		[Pure]
		public Func<Empire, bool> Predicate => predicate;

		[Pure]
		public double ProgressFor(Empire empire) => progress(empire);

		VictoryCondition(JToken child) {
			name = (string)child["Name"];
			// Name is the only required field; description falls back to an empty string.
			if(name == null) {
				throw new EmpiresException("A VictoryCondition must have a name");
			}
			GameResources.Read(child, "Description", out description, "");
			GameResources.Read(child, "Predicate", out predicate);
			GameResources.Read(child, "Progress", out progress);
		}

		internal static void LoadAll(string location) {
			using(var sr = File.OpenText(location))
			using(var reader = new JsonTextReader(sr)) {
				var array = JArray.Load(reader);
				foreach(var victoryCondition in array) {
					// Conditions are added in file order. An entry without a name throws partway
					// through, leaving the earlier entries already added.
					items.Add(new VictoryCondition(victoryCondition));
				}
			}
		}
	}
}
