/*
 * Defines a named trait that is read from a JSON array file, where each entry has a name, an
 * optional relation modifier and an optional map from building names to percentage discounts.
 * LoadAll builds one trait per entry and adds it to the shared items collection, and the implicit
 * string conversion then looks traits up by name through Obtain.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using Empires.Utils.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
	public sealed class Trait : NamedResource<Trait>
	{
		private readonly string name;

		private readonly int relationModifier;
		private readonly IReadOnlyDictionary<Building, double> percentageBuildingDiscount;

		[Pure]public static implicit operator Trait(string name)
		{
			return Obtain(name);
		}

		[Pure]public override string Name => name;
		[Pure]public int RelationModifier => relationModifier;
		[Pure]public IReadOnlyDictionary<Building, double> PercentageBuildingDiscount => percentageBuildingDiscount;

		private Trait(JToken child)
		{
			name = (string)child["Name"];
			if (name == null)
			{
				throw new EmpiresException("A Trait must have a name");
			}
			// A missing "RelationModifier" leaves the value at 0.
			GameResources.Read(child, "RelationModifier", out relationModifier, 0);

			var percentageDiscounts = (JObject)child["PercentageBuildingDiscounts"];
			if (percentageDiscounts != null)
			{
				var discounts = new Dictionary<Building, double>();
				foreach(var d in percentageDiscounts.Properties())
				{
					// Building names are resolved through Obtain, so buildings need to be loaded
					// before traits, and a repeated building name makes Add throw.
					var building = NamedResource<Building>.Obtain(d.Name);
					var discount = (double)d.Value;
					discounts.Add(building, discount);
				}
				percentageBuildingDiscount = discounts;
			}
			else
			{
				// Without discounts, the property returns an empty dictionary rather than null.
				percentageBuildingDiscount = ReadOnlyDictionary.Empty<Building, double>();
			}
		}

		internal static void LoadAll(string location)
		{
			using (var f = File.OpenText(location))
			using (var reader = new JsonTextReader(f))
			{
				var arr = JArray.Load(reader);
				foreach (var child in arr)
				{
					items.Add(new Trait(child));
				}
			}
		}
	}
}
