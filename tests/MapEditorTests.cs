/*
 * Exercises the map editor's core paths without its window: each generator type found is created
 * and filled with parameters the way the new-map window offers them, then asked for a map, and one
 * generated map is saved as JSON and read back through Universe.LoadMap. A last fact loads the
 * built editor assembly and looks for its start window among its compiled WPF resources.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Empires.Core;
using Empires.Core.Map;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Xunit;

namespace Empires.Tests
{
	/// <summary>The map editor's jobs through the core: generating maps, and saving what Universe.LoadMap reads.</summary>
	public class MapEditorTests
	{
		/// <summary>Sets a generator's parameters as the new map window offers them.</summary>
		static Generator Configure(Type type, int width, int height)
		{
			var generator = (Generator)Activator.CreateInstance(type);
			foreach (PropertyInfo property in Generator.GetProperties(type))
			{
				var range = property.GetCustomAttribute<RangeAttribute>();
				// Width and height take the requested size, other ints 4, doubles the midpoint of
				// their Range or 5 without one, and anything else the first value of its enum
				// type; a Range of 0 to 1 gives 0.5.
				object value =
					property.Name == nameof(Generator.Width) ? width :
					property.Name == nameof(Generator.Height) ? height :
					property.PropertyType == typeof(int) ? 4 :
					property.PropertyType == typeof(double) ? (range == null ? 5.0 : (Convert.ToDouble(range.Minimum) + Convert.ToDouble(range.Maximum)) / 2) :
					Enum.GetValues(property.PropertyType).GetValue(0);
				property.SetValue(generator, value);
			}
			return generator;
		}

		[Fact]
		public void EveryGeneratorMakesAMapOfTheChosenSizeFromLoadedResources()
		{
			TestGame.Load();
			Type[] generators = Generator.GetEnumerableOfType().ToArray();
			// The count pins the set of generator types the core offers.
			Assert.Equal(4, generators.Length);
			foreach (Type type in generators)
			{
				WorldMap map = Configure(type, 24, 16).Generate();
				// A 24 by 16 map must hold 384 tiles.
				Assert.Equal((24, 16, 24 * 16), (map.Width, map.Height, map.Tiles.Count));
				Assert.All(map.Tiles, tile =>
				{
					Assert.Contains(tile.Landscape, NamedResource<Landscape>.All());
					Assert.True(tile.Relief == null || NamedResource<Relief>.All().Contains(tile.Relief), type.Name);
					Assert.True(tile.Flora == null || NamedResource<Flora>.All().Contains(tile.Flora), type.Name);
					Assert.True(tile.Resource == null || NamedResource<Resource>.All().Contains(tile.Resource), type.Name);
				});
			}
		}

		[Fact]
		public void ASavedMapLoadsBackWithTheSameTilesAndRivers()
		{
			TestGame.Load();
			Generator generator = Configure(typeof(MapGeneratorContinentSeed), 20, 12);
			WorldMap map = generator.Generate();
			// Land tiles with a neighbour one column on and one row on can each take a river both
			// ways.
			Tile[] land = map.Tiles.Where(tile => !tile.Landscape.IsWater && tile.Adjust(0, 1) != null && tile.Adjust(1, 0) != null).ToArray();
			map.AddRiver(land[0], land[0].Adjust(0, 1));
			// A tile that starts two rivers.
			map.AddRiver(land[0], land[0].Adjust(1, 0));
			land[1].Resource = NamedResource<Resource>.Obtain("Wheat");

			// Written as MainWindow.SaveFile writes it.
			string folder = TestProgramTests.NewFolder();
			Directory.CreateDirectory(Path.Combine(folder, "Maps"));
			using (var fs = new FileStream(Path.Combine(folder, "Maps", "edited.json"), FileMode.Create, FileAccess.Write))
			using (var sw = new StreamWriter(fs, Encoding.UTF8))
			using (var jsonWriter = new JsonTextWriter(sw) { Formatting = Formatting.Indented, IndentChar = '\t', Indentation = 1 })
				map.Serialize(jsonWriter, SerializeLevel.Minimum);

			// A fresh universe makes the loaded map its single world, which Single then checks.
			Game.CreateUniverse();
			Game.Universe.LoadMap(folder, "edited");
			WorldMap loaded = Game.Universe.Worlds.Single().WorldMap;

			Assert.Equal((map.Width, map.Height, map.Type), (loaded.Width, loaded.Height, loaded.Type));
			// Name, landscape, relief, flora, resource and coast together describe a tile,
			// compared in tile order between the two maps.
			string Describe(Tile t) => $"{t.Name} {t.Landscape} {t.Relief} {t.Flora} {t.Resource} {t.Coast}";
			Assert.Equal(map.Tiles.Select(Describe), loaded.Tiles.Select(Describe));
			Assert.True(loaded.HasRiver(loaded.Get(land[0].Name), loaded.Get(land[0].Adjust(0, 1).Name)));
			Assert.Equal(map.Tiles.Count(t => t.IsOnRiver()), loaded.Tiles.Count(t => t.IsOnRiver()));
			// Rivers must come back in the same order with the same end tiles.
			Assert.Equal(map.Rivers.Select(r => r.A.Name + r.B.Name), loaded.Rivers.Select(r => r.A.Name + r.B.Name));
		}

		[Fact]
		public void TheEditorsStartupWindowIsBuiltWhereAppsStartupUriLooks()
		{
			// App starts on "Windows/MainWindow.xaml", which WPF reads as this lower-case resource.
			string editor = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..",
				"004_EmpiresMapEditor", "bin", "Debug", "net48", "EmpiresMapEditor.exe"));
			// The editor's build is found four folders up from the test output, in its Debug net48
			// folder, so this fact needs that build present.
			using (var reader = new System.Resources.ResourceReader(Assembly.LoadFile(editor).GetManifestResourceStream("EmpiresMapEditor.g.resources")))
				Assert.Contains("windows/mainwindow.baml", reader.Cast<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key));
		}
	}
}
