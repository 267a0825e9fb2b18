using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Empires.Core.Crypto;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using static System.String;
using JetBrains.Annotations;
using Empires.Core.Event;
using static Empires.Core.Event.Manager;
using System.Diagnostics.Contracts;
using Empires.Utils;
using Empires.Utils.Collections;

namespace Empires.Core
{
	public static class Game
	{

		// Game Identifier Counters//

		private static int teamIdCounter = 0;
		private static int unitIdCounter = 0;
		private static int unitGroupIdCounter = 0;
		private static int turnCount = 1;

		// Victory conditions //

		private static readonly List<VictoryCondition> victoryConditions = new List<VictoryCondition>();

		// Teams //

		private static readonly List<Team> teams = new List<Team>();

		// Read only data // 

		/// <summary>
		/// Cached parameters from Options.json. Read at startup.
		/// </summary>
		private static readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

		/// <summary>
		/// Cached universe.
		/// </summary>
		private static Universe universe;

		/// <summary>
		/// Cached speed marker.
		/// </summary>
		private static Speed speed;

		/// <summary>
		/// Current empire whose turn it is.
		/// </summary>
		private static Empire current;

		// Turn count //

		[Pure]
		public static int TurnCount => turnCount;
		
		// End turn //

		/// <summary>
		/// Ends the turn if every empire has called EndTurn
		/// </summary>
		public static void EndTurn()
		{
			// Only runs once every empire has set EndTurn. Otherwise the call does nothing, so
			// each empire can call it and only the last one advances the turn.
			if (CanEndTurn())
			{

				// History, for the beginning of next turn //
				RecordHistory();

				// Increment turn counter //
				turnCount++;

				// Building maintenance //
				BuildingMaintenance();

				// Settlement maintenance //
				SettlementMaintenance();

				// Resource income //
				ResourceIncome();

				// Resource conversion //
				ConvertResources();

				ProcessQueues();

				// Settlement population growth //
				PopulationGrowth();

				// Diplomacy Events //
				ForgetPastEvents();
                
				// Unit movement //
				ResetUnitMovement();

				// Unit missions //
				PerformUnitMissions();

				// Settlement defence recovery //
				RecoverSettlementDefence();

				// Message handlers //
				Handle("EndTurn");

				// End turn bit reset //
				foreach (var e in universe.Empires)
				{
					// Clearing the flags makes every empire confirm again before the next EndTurn
					// can go through.
					e.EndTurn = false;
				}

				// Victory check //
				MultiValueDictionary<Empire, VictoryCondition> winners;
				// Victory is checked after all end-turn updates, so it judges the new turn's
				// state. Several empires may win in the same turn.
				if (CheckVictoryObtained(out winners))
				{
					Handle("Victory", new Arg("Winners", winners));
				}
			}
		}

		/// <summary>
		/// Do building maintenance costs of each building for each of the ressources.
		/// </summary>
		private static void BuildingMaintenance()
		{
			foreach (var world in universe.Worlds)
			{
				foreach (var settlement in world.Buildings.Keys)
				{
					ResourceManager rm = settlement.Owner.ResourceManager;
					// Each building's maintenance is charged to the settlement's owner, not to the
					// world or tile owner.
					foreach (var building in world.Buildings.GetValues(settlement))
					{
						// Make resource management for that empire //
						rm.Minus(building.MaintenanceCost);
					}
				}
			}
		}

		/// <summary>
		/// Handle paying Settlement maintenance.
		/// </summary>
		private static void SettlementMaintenance()
		{
			// Default resource //
			Resource money = NamedResource<Resource>.Obtain("Money");

			// For every empire in universe, take settlement maintenance cost into account //
			foreach (var empire in universe.Empires)
			{
				// Settlement upkeep is always charged in the "Money" resource.
				int settlementMaintenance = empire.SettlementMaintenance(); 
				empire.ResourceManager.Minus(money, settlementMaintenance);
				Debug.Info("Settlement Maintenance for {0} of {1}", empire.Name, settlementMaintenance);
			}
		}
		
		/// <summary>
		/// Do resource income of each of the improvements for each of the resources
		/// </summary>
		private static void ResourceIncome()
		{
			// One connectivity object is built for each owner, and only when first needed. It is
			// shared by all of that owner's tiles for this end turn only.
			Dictionary<Empire, LandSettlementConnectivity> empireConnectedTiles = new Dictionary<Empire, LandSettlementConnectivity>();
			
			foreach (var world in universe.Worlds)
			{
				foreach (Tile tile in world.Improvements.Keys)
				{
					IEnumerable<Improvement> producers = world.Improvements.GetValues(tile);
					// Unowned tiles produce nothing, because there is no resource manager to
					// credit.
					if (tile.Owner != null && producers.Count() > 0)
					{
						ResourceManager rm = tile.Owner.ResourceManager;

						LandSettlementConnectivity connection;
						if (!empireConnectedTiles.TryGetValue(tile.Owner, out connection))
						{
							// Create new connectivity //
							connection = new LandSettlementConnectivity(tile.Owner);
							empireConnectedTiles.Add(tile.Owner, connection);
						}
						
						// Check connectivity //
						bool isInRange = connection.IsConnected(tile);
						
						// Make resource management for that empire //
						foreach (Improvement improvement in producers)
						{
							// Resource creation //
							if (improvement.WillProduceResourceOn(tile))
							{
								// Check if tile is in range (connected) if the improvement requires //
								if (!improvement.RequiresConnectivity || isInRange)
								{
									rm.Add(improvement.ResourceProduced, improvement.ResourceGain);
								}
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Convert resources in accordance with the buildings similar to social policies. Only one resource is converted into
		/// anoter at the moment, not dynamic.
		/// </summary>
		private static void ConvertResources()
		{
			foreach (var world in universe.Worlds)
			{
				foreach (var settlement in world.Buildings.Keys)
				{
					ResourceManager rm = settlement.Owner.ResourceManager;

					// Change resources according to required resources //
					foreach (Building building in world.Buildings.GetValues(settlement)) {
						// A conversion runs only when the full required amount is available, so it
						// never partly applies. Buildings are handled in order, so an earlier
						// conversion can use up resources a later one needed.
						if (building.IsResourceChanger() && rm.Enough(building.ResourceChangeRequires))
						{
							// Minus //
							rm.Minus(building.ResourceChangeRequires);

							// Plus //
							rm.Add(building.ResourceChangeProduces);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Puts this turn's production, research and improvement work into every queue.
		/// </summary>
		private static void ProcessQueues()
		{
			foreach (var world in universe.Worlds)
			{
				foreach (var settlement in world.Settlements)
				{
					settlement.BuildingQueue.Process();
					settlement.UnitQueue.Process();
				}
				foreach (var tile in world.WorldMap.Tiles.Where(tile => tile.Owner != null))
				{
					tile.ImprovementQueue.Process();
				}
			}
			foreach (var empire in universe.Empires)
			{
				empire.ResearchQueue.Process();
			}
		}

		/// <summary>
		/// Increase population of settlements by dynamic settlement growth rates.
		/// </summary>
		private static void PopulationGrowth()
		{
			foreach (var world in universe.Worlds)
			{
				foreach (var settlement in world.Settlements)
				{
					settlement.PopulationGrowthEndTurn(); 
				}
			}
		}
		
		/// <summary>
		/// Clear events from each empire that don't apply for the next turn.
		/// </summary>
		private static void ForgetPastEvents()
		{
			foreach (Empire empire in universe.Empires)
			{
				empire.Diplomacy.Relations.ForgetAtEndTurn();
			}
		}

		/// <summary>
		/// Reset the movement of every unit and unit group.
		/// </summary>
		private static void ResetUnitMovement()
		{
			foreach (var world in universe.Worlds)
			{
				foreach (Movable unit in world.Units)
				{
					unit.ResetMovement();
				}
				foreach (Movable group in world.UnitGroups)
				{
					group.ResetMovement();
				}
			}
		}
		
		/// <summary>
		/// Perform unit missions.
		/// </summary>
		private static void PerformUnitMissions()
		{
			foreach (var world in universe.Worlds)
			{
				foreach (Unit unit in world.Units)
				{
					unit.PerformMissionEndTurn();
				}
			}
		}

		/// <summary>
		/// Recover settlement defence by some portion.
		/// </summary>
		private static void RecoverSettlementDefence()
		{
			foreach (var world in universe.Worlds)
			{
				foreach (Settlement s in world.Settlements)
				{
					s.RecoverDefenceEndTurn();
				}
			}
		}

		/// <summary>
		/// Record history in every empire.
		/// </summary>
		private static void RecordHistory()
		{
			foreach (Empire empire in universe.Empires)
			{
				empire.History.RecordHistory();
			}
		}
		
		// Universe //

		[Pure]
		public static Universe Universe => universe;
		
		/// <summary>
		/// Create a fresh universe.
		/// </summary>
		public static void CreateUniverse()
		{ 
			universe = new Universe();
		}

		// Teams //

		/// <summary>
		/// Generate a new team id.
		/// </summary>
		/// <returns></returns>
		private static int GetTeamId()
		{
			// Post-increment, so ids start at 0 and are never reused within a session.
			return teamIdCounter++;
		}

		[Pure]
		public static IReadOnlyList<Team> Teams => teams;

		/// <summary>
		/// Create new team.
		/// </summary>
		/// <returns></returns>
		public static Team CreateTeam()
		{
			int id = GetTeamId();
			var team = new Team(id);
			teams.Add(team);

			return team;
		}

		/// <summary>
		/// Remove the team from the game. The team must be empty.
		/// </summary>
		public static void RemoveTeam([NotNull] Team team)
		{
			Contract.Requires<ArgumentNullException>(team != null);
			// Only an empty team may be removed, so no member is left pointing at a team that is
			// gone.
			Contract.Requires<EmpiresException>(!team.Members.Any());
			teams.Remove(team);
		}

		/// <summary>
		/// Gets a team by the unique numeric id.
		/// </summary>
		/// <exception cref="EmpiresException">When team id was not in the game.</exception>
		[Pure]
		public static Team GetTeam(int id)
		{
			// Teams are found by a linear search on Id. An unknown id throws instead of returning
			// null.
			var result = teams.FirstOrDefault(team => team.Id == id);
			if (result == null)
				throw new EmpiresException($"Invalid team id ({id})");

			return result;
		}

		// Units //

		internal static int GetUnitId()
		{
			// Starts at 0. The value is saved and restored, so ids keep counting across loads.
			return unitIdCounter++;
		}

		internal static int GetUnitGroupId()
		{
			return unitGroupIdCounter++;
		}

		// End game //

		[Pure]
		public static IEnumerable<VictoryCondition> VictoryConditionsEnabled => victoryConditions;
		
		/// <summary>
		/// Add a victory condition to the game.
		/// </summary>
		/// <param name="vc"></param>
		/// <returns>True, if successfully added new victory condition, false if that victory condition was already added</returns>
		public static bool AddVictoryCondition([NotNull] VictoryCondition vc)
		{
			Contract.Requires<ArgumentNullException>(vc != null);
			// Only add the victory condition if it is not found and thus not added //
			bool added;
			// Assignment inside the condition. added is true only if the condition was new, so
			// duplicates are never added.
			if (added = !victoryConditions.Contains(vc))
			{
				victoryConditions.Add(vc);
			}
			
			return added;
		}

		/// <summary>
		/// Remove a victory condition from the game.
		/// </summary>
		/// <param name="vc"></param>
		/// <returns>True, if the victory condition was successfully removed, false if the victory condition wasn't present</returns>
		public static bool RemoveVictoryCondition([NotNull] VictoryCondition vc)
		{
			Contract.Requires<ArgumentNullException>(vc != null);
			return victoryConditions.Remove(vc); 
		}

		/// <summary>
		/// Check an empire's victory status for all enabled victory conditions.
		/// </summary>
		internal static bool CheckEmpireVictoryObtained(Empire empire, out List<VictoryCondition> obtained)
		{
			// New obtained //
			obtained = new List<VictoryCondition>();
			
			// For each loop //
			foreach (var vc in victoryConditions)
			{
				// Every enabled condition is tested, so one empire can hold several conditions at
				// once. With none enabled, no one wins.
				if (vc.Predicate(empire))
				{
					obtained.Add(vc);
				}
			}
			
			// Some victory condition wass obtained //
			return obtained.Count > 0; 
		}

		/// <summary>
		/// Check victory obtained for all empires.
		/// </summary>
		internal static bool CheckVictoryObtained(out MultiValueDictionary<Empire, VictoryCondition> obtained)
		{
			// New obtained //
			obtained = new MultiValueDictionary<Empire, VictoryCondition>();

			// For each loop //
			foreach (var e in universe.Empires)
			{
				List<VictoryCondition> winConI = new List<VictoryCondition>();
				if (CheckEmpireVictoryObtained(e, out winConI))
				{
					// Add obtained //
					obtained.Add(e, winConI);
				}
			}
			
			// Some victory condition was obtained //
			return obtained.Count > 0;
		}

		// Speed //

		public static Speed Speed
		{
			get
			{
				return speed;
			}
			set
			{
				// The event is raised only on a real change. Setting the same speed does nothing.
				if (speed != value)
				{
					// Change current speed to speedToSet
					Speed pre = speed;
					speed = value;
					Handle("GameSpeedChanged", new Arg("Old", pre), new Arg("New", speed));

				}

			}
		}

		// Saving & loading //

		[Pure]
		public static void Save(string path, 
			Newtonsoft.Json.Formatting indent = Newtonsoft.Json.Formatting.Indented,
			SerializeLevel detailLevel = SerializeLevel.Minimum,
			CompressionLevel compression = CompressionLevel.NoCompression
		)
		{
			// If we enable compression, the json won't compress so much if it contains a lot of indenting characters //
			if (compression != CompressionLevel.NoCompression)
			{
				// Indentation whitespace would inflate the compressed output, so compressed saves
				// are always written unindented.
				indent = Newtonsoft.Json.Formatting.None;
			}

			// We use json as the serialization format //
			using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
			{
				// The gzip wrapper is used even at NoCompression, so every save is a gzip stream.
				// LoadSave always decompresses to match.
				using (var gzip = new GZipStream(stream, compression))
				{
					using (var wtr = new StreamWriter(gzip, Encoding.UTF8))
					{
						using (var writer = new JsonTextWriter(wtr))
						{
							writer.Formatting = indent;
							writer.IndentChar = '\t';
							writer.Indentation = 1;
							Serialize(writer, detailLevel);
						}
					}
				}
			}
		}

		public static void Serialize([NotNull] JsonWriter w, SerializeLevel detailLevel)
		{
			w.WriteStartObject();
			{
				// Calculate hash,
				w.WritePropertyName("Hash");
				// Json.NET writes a byte array as a Base64 string. The hash is taken from the live
				// state before any other field is written. LoadSave rebuilds the state and
				// compares against this string.
				w.WriteValue(Hash());
				
				// Turn counters //
				w.WritePropertyName("TurnCount");
				w.WriteValue(turnCount);
				
				// Unit ids and unit group ids //
				w.WritePropertyName("UnitIdCounter");
				w.WriteValue(unitIdCounter);
				w.WritePropertyName("UnitGroupIdCounter");
				w.WriteValue(unitGroupIdCounter);
				w.WritePropertyName("TeamIdCounter");
				w.WriteValue(teamIdCounter);
				
				// Victory conditions //
				w.WritePropertyName("VictoryConditions");
				w.WriteStartArray();
					foreach (var victoryCondition in victoryConditions)
					{
						w.WriteValue(victoryCondition.Name);
					}
				w.WriteEndArray();
				
				// Speed //
				w.WritePropertyName("Speed");
				// Speed is stored by name and resolved back through GameResources on load.
				w.WriteValue(speed.Name);

				// Teams //
				w.WritePropertyName("Teams");
				w.WriteStartArray();
				{
					foreach (Team team in teams)
					{
						team.Serialize(w, detailLevel);
					}
				}
				w.WriteEndArray();

				// Universe //
				w.WritePropertyName("Universe");
				// The universe is written last, after teams and victory conditions.
				universe.Serialize(w, detailLevel);
			}
			w.WriteEndObject();
		}

		public static void LoadSave([NotNull, PathReference] string path)
		{
			// Read the save file //
			using (var read = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				using (var gzip = new GZipStream(read, CompressionMode.Decompress))
				{
					using (var rdr = new StreamReader(gzip, Encoding.UTF8))
					{
						using (var reader = new JsonTextReader(rdr))
						{
							// The whole file is loaded as a JObject first, so "Hash" can be read
							// after Deserialize has consumed the other fields.
							var root = JObject.Load(reader);

							// Deserialize construction //
							Deserialize(root);

							// Check hash //
							var href = root["Hash"];
							if (href != null)
							{
								var savedHash = (string)href;
								// The hash is recomputed from the state just loaded and compared
								// as a Base64 string, the same form Serialize wrote. Saves without
								// a "Hash" property skip the check.
								var hash = Convert.ToBase64String(Hash());
								if (savedHash != hash) // Compare not equal //
								{
									// A mismatch is logged and loading still goes ahead.
									Debug.Error("When loading save game, hash is not as expected.\r\nObtained: {0}\r\nExpected: {1}", hash, savedHash);

									// Save so that we can see what is different. Save with formatting and non-compacted //
									Save("Save.hashfail.json", Newtonsoft.Json.Formatting.Indented, SerializeLevel.Detailed, CompressionLevel.NoCompression);
								}
							}
						}
					}
				}
			}


			Debug.Info($"Loaded save from `{path}'");
		}
		
		/// <summary>
		/// Deserialize serialized array.
		/// </summary>
		/// <returns></returns>
		public static void Deserialize([NotNull, ItemNotNull] JToken root)
		{
			Contract.Requires<ArgumentNullException>(root != null);

			// Conditions are cleared before reading, so a load replaces the enabled set instead of
			// merging with it.
			victoryConditions.Clear();

			// Turn counters //
			GameResources.Read(root, "TurnCount", out turnCount, 0);

			// Id counters //
			GameResources.Read(root, "UnitIdCounter", out unitIdCounter, 0);
			GameResources.Read(root, "UnitGroupIdCounter", out unitGroupIdCounter, 0);
			GameResources.Read(root, "TeamIdCounter", out teamIdCounter, 0);

			// Read victory conditions //
			IReadOnlyList<VictoryCondition> victor;
			GameResources.Read(root, "VictoryConditions", out victor);
			victoryConditions.AddRange(victor);

			// Get the corresponding speed primitive //
			GameResources.Read(root, "Speed", out speed, null);

			// Teams are rebuilt with their saved ids, so references by id in the universe data
			// resolve through GetTeam.
			teams.Clear();
			JArray teamTokens = (JArray)root["Teams"];
			foreach (JToken jt in teamTokens)
			{
				int id = (int)jt["Id"];
				var team = new Team(id);
				team.Deserialize(jt);
				Game.teams.Add(team);
			}

			// Universe //

			CreateUniverse();
			GameResources.Read(root, "Universe", universe);

		}

		// Hash //

		/// <summary>
		/// Hash the dynamic variables in the game, such as units and tiles and players, and so on... This
		/// can be used to find a desync or so to guarantee that a save game has not been tampered with.
		/// </summary>
		[Pure, NotNull]
		public static byte[] Hash()
		{
			using (Hasher hasher = new Hasher())
			{
				// Hashing follows the same fields Serialize writes, apart from teams. A desync in
				// team data alone does not change the hash.
				hasher.Update(turnCount);

				hasher.Update(unitIdCounter);
				hasher.Update(unitGroupIdCounter);

				hasher.Update(universe);

				// Speed must be set before hashing; Hash dereferences it directly.
				hasher.Update(speed.Value);
				// Conditions are hashed by name, which matches how they are saved.
				hasher.UpdateMany(victoryConditions, cond => cond.Name, cond => cond.Name);

				// Hash //
				hasher.Final();
				return hasher.Hash;
			}
		}

		// Current empire //
		/// <summary>
		/// Get or set the current empire.
		/// </summary>
		/// <returns></returns>
		public static Empire CurrentEmpire
		{
			[Pure]
			get
			{
				return current;
			}
			set
			{
				Empire pre = current;
				current = value;
				// Unlike Speed, this event is raised even when the same empire is assigned again.
				Handle("ChangeCurrentEmpire", new Arg("Old", pre), new Arg("Current", current));
			}
		}

		/// <summary>
		/// The thread-safe random generator instance.
		/// </summary>
		private static readonly Random rnd = new Random();
		
		/// <summary>
		/// max is exclusive, as with Random.Next. For example, (1, 7) gives 1 to 6.
		/// </summary>
		public static int RandomInRange(int min, int max)
		{
			// System.Random is not thread-safe, so every call shares this lock.
			lock (rnd)
			{
				return rnd.Next(min, max);
			}
		}

		/// <summary>
		/// Cached parameters in the options file. Read functions use this to obtain game parameters. Provided to be used outside
		/// the core to allow reading configuration from there.
		/// </summary>
		[Pure]
		public static IReadOnlyDictionary<string, object> Parameters => parameters;

		/// <summary>
		/// Read the options file that contains important game parameters in JSON format.
		/// </summary>
		/// <param name="assetsLocation"></param>
		public static void ReadOptions([NotNull] string assetsLocation)
		{
			Contract.Requires<ArgumentNullException>(assetsLocation != null);

			using (StreamReader read = File.OpenText(Path.Combine(assetsLocation, "Options.json")))
			{
				using (JsonTextReader jtr = new JsonTextReader(read))
				{
					var obj = JObject.Load(jtr);

					// Options //
					foreach (var prop in obj.Properties())
					{
						// Add to options //
						parameters.Add(prop.Name, GameResources.ConvertJToken(prop.Value));
					}
				}
			}

			// Logging //
			{
				Debug.Type logging = Debug.Type.None;
				if (Parameters.ContainsKey("LoggingEnabled"))
				{
					// LoggingEnabled is expected to be an array of Debug.Type names. Flags are
					// OR-ed, so ["A", "B"] enables both.
					foreach (string name in (object[])Parameters["LoggingEnabled"])
					{
						try
						{
							logging |= (Debug.Type)Enum.Parse(typeof(Debug.Type), name);
						}
						catch (ArgumentException ex)
						{
							// An unknown name is reported and skipped, and the remaining names are
							// still applied.
							Console.WriteLine("Failed to understand the debug type enum name `" + name + "'. Exception: " + ex);
						}
					}
					// Logging starts only if at least one name parsed. OverwriteLogFiles must then
					// be present and boolean.
					if (logging != 0)
					{
						bool overwriteLogFiles = (bool)Parameters["OverwriteLogFiles"];
						Debug.StartLogging(logging, overwriteLogFiles);
					}
				}
			}
		}
		
		// Can end turn //

		/// <summary>
		/// Can end turn if all empires have pressed end turn button.
		/// </summary>
		[Pure]
		public static bool CanEndTurn()
		{
			// All() returns true for an empty sequence, so with no empires every EndTurn call
			// advances the turn.
			return universe.Empires.All(empire => empire.EndTurn == true);
		}
	}
}
