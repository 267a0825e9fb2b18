/*
 * Shared setup for the tests. Load reads options, scripting, resources and files once per process
 * under a lock. NewGame loads first, then replaces the global universe with a fresh map and two
 * empires, Rome and Carthage. The other helpers read or advance that same static Game state.
 */
using System;
using System.IO;
using System.Linq;
using Empires.Core;
using Empires.Core.Event;
using Newtonsoft.Json.Linq;

namespace Empires.Tests
{
	/// <summary>
	/// Loads the shipped Assets once per test process, as the programs do, and starts new games
	/// on map "3" with two empires.
	/// </summary>
	static class TestGame
	{
		static readonly object gate = new object();
		/// <summary>
		/// Set only inside the lock, after every load step has finished.
		/// </summary>
		static bool loaded;

		/// <summary>The test output folder, which holds the programs and Assets.</summary>
		public static string Folder => AppDomain.CurrentDomain.BaseDirectory;

		public static void Load()
		{
			lock (gate)
			{
				if (loaded)
					return;
				// The asset paths below are relative, so the current directory must be the output
				// folder.
				Environment.CurrentDirectory = Folder;
				Game.ReadOptions("Assets");
				GameResources.InitScripting();
				GameResources.LoadAllResources(@".\Assets");
				Manager.RegisterFiles(@".\Assets");
				loaded = true;
			}
		}

		public static World NewGame()
		{
			Load();
			Game.CreateUniverse();
			Game.Speed = NamedResource<Speed>.Obtain("Normal");
			Game.Universe.LoadMap("Assets", "3");
			World world = Game.Universe.Worlds.First();
			// Both empires start on the first world of the map.
			Game.Universe.CreateEmpire(world, "Rome", "Red", NamedResource<SettlementNames>.Obtain("Northern"), "Normal", new Trait[] { "Industrious" });
			Game.Universe.CreateEmpire(world, "Carthage", "Blue", NamedResource<SettlementNames>.Obtain("Southern"), "Normal", new Trait[] { "Industrious" });
			return world;
		}

		public static Empire Rome => Game.Universe.GetEmpire("Rome");

		public static Settlement Capital(Empire empire) => empire.OwnedSettlements.First();

		public static void EndTurn()
		{
			// Every empire is marked done so that Game.EndTurn can run the turn.
			foreach (Empire empire in Game.Universe.Empires)
				empire.EndTurn = true;
			Game.EndTurn();
		}

		public static Resource Money => NamedResource<Resource>.Obtain("Money");

		public static OnLandform Landform(string json)
		{
			var landform = new OnLandform();
			landform.Deserialize(JToken.Parse(json));
			return landform;
		}
	}
}
