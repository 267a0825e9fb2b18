using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Empires.Core.Map;
using Empires.Core.Serialization;
using Empires.Core.Crypto;
using Empires.Core.Event;
using static Empires.Utils.Collections.Extensions;
using Empires.Utils.Collections;

namespace Empires.Core
{
    /// <summary>
    /// A world represents a name, map, units, buildings, etc. Typically
    /// there is one world per game, but more can be created if needed.
    /// </summary>
    public sealed class World : IDeserializable, ISerializable, IHashable
    {
        private readonly string name;

        private WorldMap wmap;
        private readonly List<Unit> units;
        private readonly List<UnitGroup> unitGroups;
        private readonly MultiValueDictionary<Settlement, Building> buildings;
        private readonly MultiValueDictionary<Tile, Improvement> improvements;
        private readonly List<Settlement> settlements;

        /// <summary>
        /// Initializes a new instance of a <see cref="World"/> class.
        /// </summary>
        /// <param name="name">The name of the world.</param>
        /// <exception cref="ArgumentException">The <paramref name="name"/> is null or empty.</exception>
        /// <exception cref="EmpiresException">
        /// Thrown on one of the following scenarios:
        /// <list type="bullet">
        /// <item><term>Name is not unique</term></item>
        /// </list>
        /// </exception>
        public World(string name)
        {
            // Rejects both null and "", because names are matched against other worlds and written
            // out in Serialize.
            Contract.Requires<ArgumentException>(!string.IsNullOrEmpty(name), "name is null or empty");

            units = new List<Unit>();
            unitGroups = new List<UnitGroup>();
            buildings = new MultiValueDictionary<Settlement, Building>();
            improvements = new MultiValueDictionary<Tile, Improvement>();
            settlements = new List<Settlement>();

            // Make sure world names are unique.
            foreach (World world in Game.Universe.Worlds)
                if (world.Name == name)
                    throw new EmpiresException($"A world must have a unique name, {name} is not unique.");

            this.name = name;
        }



        /// <summary>
        /// Gets the world map of the world.
        /// </summary>
        [Pure]
        public WorldMap WorldMap => wmap;

        /// <summary>
        /// Gets the name of the world.
        /// </summary>
        public string Name => name;



        /// <summary>
        /// Gets a read-only dictionary containing the buildings of the world.
        /// </summary>
        [Pure]
        public IReadOnlyMultiValueDictionary<Settlement, Building> Buildings => buildings;

        /// <summary>
        /// Creates a building on the specified settlement.
        /// </summary>
        /// <param name="building">The building to be created.</param>
        /// <param name="settlement">The settlement the building is to be created on.</param>
        /// <returns>Whether or not the building was created.</returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown on one of the following scenarios:
        /// <list type="bullet">
        /// <item><term><paramref name="building"/> is null</term></item>
        /// <item><term><paramref name="settlement"/> is null</term></item>
        /// </list>
        /// </exception>
        public bool CreateBuilding(Building building, Settlement settlement)
        {
            Contract.Requires<ArgumentNullException>(building != null, "building");
            Contract.Requires<ArgumentNullException>(settlement != null, "settlement");

            // Add reports false when this exact settlement/building pair is already present. The
            // event is raised only for a real change, so listeners never see duplicates.
            bool check = buildings.Add(settlement, building);

            if (check)
                Manager.Handle("CreateBuilding", new Arg("Building", building), new Arg("Settlement", settlement));

            return check;
        }

        /// <summary>
        /// Removes the specified building from the world.
        /// </summary>
        /// <param name="building">The building to be removed.</param>
        /// <param name="settlement">The settlement that the building is located on.</param>
        /// <returns>Returns whether the building successfully removed.</returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown on one of the following scenarios:
        /// <list type="bullet">
        /// <item><term><paramref name="building"/> is null</term></item>
        /// <item><term><paramref name="settlement"/> is null</term></item>
        /// </list>
        /// </exception>
        public bool RemoveBuilding(Building building, Settlement settlement)
        {
            Contract.Requires<ArgumentNullException>(building != null, "building");
            Contract.Requires<ArgumentNullException>(settlement != null, "settlement");

            // Remove reports false when the pair is absent, and then no event is raised.
            bool check = buildings.Remove(settlement, building);

            if (check)
                Manager.Handle("RemoveBuilding", new Arg("Building", building), new Arg("Settlement", settlement));

            return check;
        }

        /// <summary>
        /// Returns whether the specified building has been built on the specified settlement.
        /// </summary>
        /// <param name="building">The building to check for existance.</param>
        /// <param name="settlement"></param>.
        /// <returns>true if the building exists on the settlement; otherwise false.</returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown on one of the following scenarios:
        /// <list type="bullet">
        /// <item><term><paramref name="building"/> is null</term></item>
        /// <item><term><paramref name="settlement"/> is null</term></item>
        /// </list>
        /// </exception>
        [Pure]
        public bool BuildingExists(Building building, Settlement settlement)
        {
            Contract.Requires<ArgumentNullException>(building != null, "building");
            Contract.Requires<ArgumentNullException>(settlement != null, "settlement");

            return buildings.ContainsEntry(settlement, building);
        }

        /// <summary>
        /// Returns all buildings of every settlement of every empire in the world.
        /// </summary>
        [Pure]
        public HashSet<Building> AllBuildings()
        {
            // Buildings shared by several settlements collapse to one entry, so the count can be
            // lower than the number of settlement/building pairs.
            return new HashSet<Building>(buildings.Values);
        }

        /// <summary>
        /// Returns all buildings of every settlement of a specified empire in the world.
        /// </summary>
        /// <param name="empire">The empire to get buildings of.</param>
        /// <exception cref="ArgumentNullException"><paramref name="empire"/> is null</exception>
        [Pure]
        public HashSet<Building> EmpireBuildings(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null);

            // A settlement with several buildings adds each one. Because the result is a set, a
            // building that appears under several of the empire's settlements is listed once.
            HashSet<Building> bs = new HashSet<Building>();
            foreach (var pair in buildings)
                if (pair.Key.Owner == empire)
                    bs.Add(pair.Value);

            return bs;
        }



        /// <summary>
        /// Gets a read-only list of the improvements of the world.
        /// </summary>
        [Pure]
        public IReadOnlyMultiValueDictionary<Tile, Improvement> Improvements => improvements;

        /// <summary>
        /// Creates an improvement on the specified tile.
        /// </summary>
        /// <param name="improvement">The improvement to be created.</param>
        /// <param name="tile">The tile the improvement is to be created on.</param>
        /// <returns>Whether or not the improvement was created.</returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown on one of the following scenarios:
        /// <list type="bullet">
        /// <item><term><paramref name="improvement"/> is null</term></item>
        /// <item><term><paramref name="tile"/> is null</term></item>
        /// </list>
        /// </exception>
        public bool CreateImprovement(Improvement improvement, Tile tile)
        {
            Contract.Requires<ArgumentNullException>(improvement != null, "improvement");
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            bool check = improvements.Add(tile, improvement);

            if (check)
                Manager.Handle("CreateImprovement", new Arg("Improvement", improvement), new Arg("Tile", tile));

            return check;
        }

        /// <summary>
        /// Removes the specified improvement from the world.
        /// </summary>
        /// <param name="improvement">The improvement to be removed.</param>
        /// <param name="tile">The tile that the improvement is located on.</param>
        /// <exception cref="ArgumentNullException">
        /// Thrown on one of the following scenarios:
        /// <list type="bullet">
        /// <item><term><paramref name="improvement"/> is null</term></item>
        /// <item><term><paramref name="tile"/> is null</term></item>
        /// </list>
        /// </exception>
        public bool RemoveImprovement(Improvement improvement, Tile tile)
        {
            Contract.Requires<ArgumentNullException>(improvement != null, "improvement");
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            bool check = improvements.Remove(tile, improvement);
            if (check)
                Manager.Handle("RemoveImprovement", new Arg("Improvement", improvement), new Arg("Tile", tile));

            return check;
        }

        /// <summary>
        /// Returns whether the specified improvement has been built on the specified tile.
        /// </summary>
        /// <param name="improvement">The improvement to check for existance.</param>
        /// <param name="tile"></param>.
        /// <returns>true if the improvement exists on the settlement; otherwise false.</returns>
        [Pure]
        public bool ImprovementExists(Improvement improvement, Tile tile)
        {
            // Unlike the other queries, there are no null checks here, so null arguments go
            // straight to ContainsEntry.
            return improvements.ContainsEntry(tile, improvement);
        }



        /// <summary>
        /// Gets a read-only list of the settlements of the world.
        /// </summary>
        [Pure]
        public IReadOnlyList<Settlement> Settlements => settlements;

        /// <summary>
        /// Determines whether a settlement exists on the given tile.
        /// </summary>
        /// <param name="tile">The tile to check for an existing settlement.</param>
        /// <returns>true if there exists a settlement; otherwise false.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="tile"/> is null</exception>
        [Pure]
        public bool SettlementExists(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            // Tiles are compared with ==, so this matches by reference unless Tile overloads the
            // operator.
            return settlements.Any(s => s.Location == tile);
        }

        /// <summary>
        /// Gets the settlement associated with the tile.
        /// </summary>
        /// <param name="tile">The tile to get settlements from.</param>
        /// <returns>The settlement the tile is associated with if found; otherwise throws an exception.</returns>
        /// <exception cref="EmpiresException">No settlement was found.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="tile"/> is null.</exception>
        [Pure]
        public Settlement GetSettlement(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            Settlement settlement = settlements.FirstOrDefault(s => s.Location == tile);
            if (settlement == null) throw new EmpiresException("Unable to find a settlement on the tile " + tile.Name);

            return settlement;
        }

        /// <summary>
        /// Attempts to get the settlement associated with the tile.
        /// </summary>
        /// <param name="tile">The tile to get settlements from.</param>
        /// <param name="result">The variable assigned with the settlement if found; otherwise null.</param>
        /// <returns>true if a settlement was found; otherwise false.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="tile"/> is null.</exception>
        [Pure]
        public bool TryGetSettlement(Tile tile, out Settlement result)
        {
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            foreach (Settlement s in settlements)
            {
                if (s.Location == tile)
                {
                    result = s;
                    return true;
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Determines whether there exists no settlements that can influence/border this tile.
        /// </summary>
        /// <param name="tile">The tile to check for any surrounding settlements.</param>
        /// <returns>true if there are no settlement influences; otherwise false.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="tile"/> is null.</exception>
        [Pure]
        public static bool NoSurroundingSettlements(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            // CityRadius from the config sets how many rings around the tile are scanned. The true
            // argument passed here also reaches SurroundingTiles.
            int settlementRadius = (int)GameResources.Config["CityRadius"];
            return tile.SurroundingTiles(settlementRadius, true).None(t => t.HasSettlement());
        }

        /// <summary>
        /// Determines whether the specified tile's is buildable by a settlement.
        /// </summary>
        /// <param name="tile">The tile to check.</param>
        [Pure]
        public static bool CanBuildSettlementOn(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            // An unowned tile falls back to the first SettlementBuildOnDetails entry whose key
            // currently evaluates true. First throws if none does. An owned tile defers entirely
            // to its owner's rule.
            if (tile.Owner == null)
            {
                var landformPair = GameResources.SettlementBuildOnDetails.First(pair => pair.Key.IsTrue());
                var landform = landformPair.Value;
                return landform.Allowed(tile);
            }
            else
            {
                return tile.Owner.CanBuildSettlementOn(tile);
            }
        }

        /// <summary>
        /// Determines whether the specified tile can build a settlement on it.
        /// </summary>
        /// <param name="tile">The tile that is being checked for buildability of a settlement.</param>
        /// <returns>Whether the specified tile can build a settlement on it or not.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="tile"/> is null.</exception>
        [Pure]
        public bool CanCreateSettlement(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            // The tile's own placement rule is checked first. The radius scan runs only when that
            // rule passes, because && short-circuits.
            return CanBuildSettlementOn(tile) && NoSurroundingSettlements(tile);
        }

        /// <summary>
        /// Creates a settlement at the specified tile if there doesn't exist one there and if
        /// there are no settlements near it. It then returns the newly created instance regardless,
        /// so it is not guaranteed that the returned instance is created by this method.
        /// </summary>
        /// <param name="tile">The location of where the settlement will be created.</param>
        /// <returns>The settlement at the tile.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="tile"/> is null.</exception>
        public Settlement CreateSettlement(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            Settlement s = null;
            // If a settlement already stands on the tile, it is returned without the placement
            // rules being checked and without an event being raised.
            if (!TryGetSettlement(tile, out s))
            {
                // Throws rather than returning null, so callers that want a soft check should call
                // CanCreateSettlement first.
                if (!CanCreateSettlement(tile))
                    throw new EmpiresException("Cannot create a settlement on " + tile.Name + ".");

                s = new Settlement(tile);
                settlements.Add(s);
                Manager.Handle("CreateSettlement", new Arg("Settlement", s));
            }

            return s;
        }

        /// <summary>
        /// Removes a settlement from the tile if there exists a settlement there. It removes any
        /// buildings on the settlement as well.
        /// </summary>
        /// <param name="tile">The tile of where the settlement will be removed from.</param>
        /// <returns>Whether the settlement was successfully removed from the tile.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="tile"/> is null.</exception>
        public bool RemoveSettlement(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            Settlement s;
            if (TryGetSettlement(tile, out s))
            {
                // The settlement's buildings are dropped first, so the dictionary is never left
                // with a key for a settlement that is no longer in the list. No RemoveBuilding
                // events are raised for them. The event carries the tile, not the settlement.
                buildings.Remove(s);
                settlements.Remove(s);
                Manager.Handle("RemoveSettlement", new Arg("Tile", tile));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns whether the name is already in use by another settlement.
        /// </summary>
        /// <param name="name">The name to check for uniqueness.</param>
        /// <returns>true if the name exists already; otherwise false.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
        [Pure]
        public bool SettlementNameInUse(string name)
        {
            Contract.Requires<ArgumentNullException>(name != null, "name");
            return settlements.Any(s => s.Name == name);
        }

        /// <summary>
        /// Updates all settlement's values, so that they properly update their maximum and growing
        /// values.
        /// </summary>
        public void UpdateAllSettlementValues()
        {
            // Settlements are updated in parallel, so each UpdateValues must touch only its own
            // settlement's state. Nothing may add or remove settlements while this runs.
            Parallel.ForEach(Settlements, settlement => settlement.UpdateValues());
        }



        /// <summary>
        /// Gets the available units of the world.
        /// </summary>
        [Pure]
        public IReadOnlyList<Unit> Units => units;

        /// <summary>
        /// Gets the available unit groups of the world.
        /// </summary>
        [Pure]
        public IReadOnlyList<UnitGroup> UnitGroups => unitGroups;

        /// <summary>
        /// Gets a unit with the specified id.
        /// </summary>
        /// <param name="id">The id of the unit.</param>
        /// <returns>The unit if found; otherwise throws an exception.</returns>
        /// <exception cref="EmpiresException">No unit was found.</exception>
        [Pure]
        public Unit GetUnit(int id)
        {
            // A linear search over all units, so each lookup costs time proportional to the unit
            // count.
            Unit unit = units.FirstOrDefault(u => u.Id == id);
            if (unit == null)
                throw new EmpiresException("Unable to find a unit with the id " + id);

            return unit;
        }

        /// <summary>
        /// Gets a unit group with the specified id.
        /// </summary>
        /// <param name="id">The id of the unit group.</param>
        /// <returns>The unit group if found; otherwise throws an exception.</returns>
        /// <exception cref="EmpiresException">No unit group was found.</exception>
        [Pure]
        public UnitGroup GetUnitGroup(int id)
        {
            UnitGroup unit = unitGroups.FirstOrDefault(u => u.Id == id);
            if (unit == null)
                throw new EmpiresException("Unable to find a unit group with the id " + id);

            return unit;
        }

        /// <summary>
        /// Determines whether a unit exists on a specific tile.
        /// </summary>
        /// <param name="tile">The tile to check for a unit.</param>
        /// <returns>true if there exists a unit; otherwise false.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="tile"/> is null</exception>
        [Pure]
        public bool UnitExistsOn(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, "tile");
            return units.Any(unit => unit.Location == tile);
        }

        /// <summary>
        /// Creates a unit of the specified type, owner, location, and id.
        /// </summary>
        /// <param name="type">The type of unit.</param>
        /// <param name="owner">The owner of the unit.</param>
        /// <param name="location">The initial location of the unit.</param>
        /// <returns>The newly created unit.</returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown on one of the following scenarios:
        /// 
        /// <paramref name="type"/> is null
        /// <paramref name="owner"/> is null
        /// <paramref name="location"/> is null
        /// </exception>
        public Unit CreateUnit(UnitType type, Empire owner, Tile location)
        {
            Contract.Requires<ArgumentNullException>(type != null, "type");
            Contract.Requires<ArgumentNullException>(owner != null, "owner");
            Contract.Requires<ArgumentNullException>(location != null, "location");

            // Ids come from Game, not from this world, so unit ids stay unique across all worlds
            // in the universe.
            int id = Game.GetUnitId();
            Unit unit = new Unit(id, type, owner, location);
            units.Add(unit);
            Manager.Handle("CreateUnit", new Arg("Unit", unit));
            return unit;
        }

        /// <summary>
        /// Removes the specified unit from the world. If the unit is grouped, it is taken
        /// out of its group, and the group is removed when it becomes empty.
        /// </summary>
        /// <param name="unit">The unit to be removed.</param>
        public void RemoveUnit(Unit unit)
        {
            Contract.Requires<ArgumentNullException>(unit != null, "unit");
            // Only units belonging to this world can be removed here.
            Contract.Requires<ArgumentException>(unit.World == this, "unit world same");

            // The unit is taken out of its group before it leaves the list. A group that ends up
            // with no members is removed as well, so no empty group survives a unit removal.
            if (unit.IsGrouped)
            {
                UnitGroup group = unit.Group;
                group.Remove(unit);
                if (group.IsEmpty())
                    RemoveUnitGroup(group);
            }

            units.Remove(unit);
            Manager.Handle("RemoveUnit", new Arg("Unit", unit));
        }

        /// <summary>
        /// Creates a group with a fresh id, adds the given members, and registers it. Members must
        /// be non-null. Whether they may already belong to another group is decided by
        /// UnitGroup.Add.
        /// </summary>
        public UnitGroup CreateUnitGroup(Empire owner, Tile location, IEnumerable<Unit> members)
        {
            Contract.Requires<ArgumentNullException>(owner != null, "owner");
            Contract.Requires<ArgumentNullException>(location != null, "location");
            Contract.Requires<ArgumentNullException>(members != null, "members");
            Contract.Requires<ArgumentNullException>(Contract.ForAll(members, unit => unit != null), "all members");

            int id = Game.GetUnitGroupId();
            UnitGroup group = new UnitGroup(id, owner, location);
            group.Add(members);
            unitGroups.Add(group);
            Manager.Handle("CreateUnitGroup", new Arg("UnitGroup", group));
            return group;
        }

        /// <summary>
        /// Empties the group through RemoveAll before unregistering it. Its units stay in the
        /// world's unit list.
        /// </summary>
        public void RemoveUnitGroup(UnitGroup group)
        {
            Contract.Requires<ArgumentNullException>(group != null, "group");
            // Only groups belonging to this world can be removed here.
            Contract.Requires<ArgumentException>(group.World == this, "group world same");

            group.RemoveAll();
            unitGroups.Remove(group);
            Manager.Handle("RemoveUnitGroup", new Arg("UnitGroup", group));
        }



        /// <summary>
        /// Creates a <see cref="WorldMap"/> of the specified type. The type type is 
        /// determined by the <c>Type</c> property stored within the
        /// <paramref name="root"/> JSON token.
        /// </summary>
        /// <param name="world">The world which will own the new world map.</param>
        /// <param name="root">The JSON token containing the map data and its serialized type.</param>
        /// <returns>A <see cref="WorldMap"/> of type in <c>Type</c> property.</returns>
        public static WorldMap CreateWorldMap(World world, JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null, "root");
            // The Type value must be the exact name of a MapType member. Enum.Parse throws for
            // anything else, including when the value is missing.
            MapType type = (MapType)Enum.Parse(typeof(MapType), (string)root["Type"]);
            int w = (int)root["Width"];
            int h = (int)root["Height"];

            WorldMap map;
            switch (type)
            {
            case MapType.Cylindrical:
                map = new CylindricalWorldMap(world, w, h);
                break;

            case MapType.Toroidal:
                map = new ToroidalWorldMap(world, w, h);
                break;

            case MapType.Flat:
                map = new FlatWorldMap(world, w, h);
                break;

            // This is only reached for a value that parses but has no case above, such as a
            // numeric string outside the listed members.
            default:
                throw new EmpiresException("Unknown map type: " + type);
            }

            return map;
        }

        /// <summary>
        /// Creates world map populating it with relevant data found within the JSON
        /// tokens.
        /// </summary>
        /// <param name="root">The JSON token holding map data.</param>
        internal void CreateWorldMap(JToken root) => wmap = CreateWorldMap(this, root);

        /// <summary>
        /// Creates a world map with the specified <see cref="Generator"/>.
        /// </summary>
        /// <param name="mapGenerator"></param>
        internal void CreateWorldMap(Generator mapGenerator)
        {
            // The generator is bound to this world before it runs, because the tiles it generates
            // need to belong to the world.
            mapGenerator.World = this;
            wmap = mapGenerator.Generate();
        }



        /// <summary>
        /// Populates/Loads the objects in this world with the specified information.
        /// This operation clears the world of all its objects.
        /// </summary>
        /// <param name="root">A JSON token holding the data of everything in this world.</param>
        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null);

            // Everything is cleared before reading, so loading replaces the world's contents
            // rather than merging into them. Name and map are left as they are. If an entry fails
            // part way through, the world is left half loaded.
            units.Clear();
            unitGroups.Clear();
            buildings.Clear();
            improvements.Clear();
            settlements.Clear();

            // The first pass creates every unit with only its identity and position, and the
            // second pass fills in its details. A unit entry must carry ID, Type, Owner and
            // Location, and the Location name must resolve on the current WorldMap. The map
            // therefore has to be created before Deserialize is called.
            foreach (JToken token in root["Units"])
            {
                var unit = new Unit(
                    (int)token["ID"],
                    NamedResource<UnitType>.Obtain((string)token["Type"]),
                    Game.Universe.GetEmpire((string)token["Owner"]),
                    WorldMap.Get((string)token["Location"]));
                units.Add(unit);
            }

            // Groups are built empty here. Their members and the rest of their state are read in
            // the second pass below.
            foreach (JToken token in root["UnitGroups"])
            {
                var group = new UnitGroup(
                    (int)token["ID"],
                    Game.Universe.GetEmpire((string)token["Owner"]),
                    WorldMap.Get((string)token["Location"]));
                unitGroups.Add(group);
            }

            // This second pass runs only after every unit and group has been constructed, so a
            // unit's Deserialize can resolve any other unit or group by id. Units are filled in
            // parallel, so each one's Deserialize has to be safe to run alongside the others.
            Parallel.ForEach(root["Units"], e => GetUnit((int)e["ID"]).Deserialize(e));
            // Groups are filled one after another, after all units are complete. Group data that
            // refers to units therefore finds them already loaded.
            foreach (JToken e in root["UnitGroups"])
            {
                var group = GetUnitGroup((int)e["ID"]);
                group.Deserialize(e);
            }

            // Settlements are loaded before the Buildings section, because the building loader
            // looks each settlement up by its tile through GetSettlement.
            foreach (JToken e in root["Settlements"])
            {
                var tile = WorldMap.Get((string)e["Location"]);
                var settlement = new Settlement(tile);
                settlement.Deserialize(e);
                settlements.Add(settlement);
            }

            // Buildings and improvements write to two separate dictionaries, so the two loaders
            // can run at the same time. Each loader writes to its own dictionary from a single
            // thread.
            Parallel.Invoke(
                () =>
                {
                    foreach (var prop in ((JObject)root["Buildings"]).Properties())
                    {
                        var tile = WorldMap.Get(prop.Name);
                        // GetSettlement throws when a Buildings key names a tile with no
                        // settlement in the Settlements array, so such a file cannot be loaded.
                        var settlement = GetSettlement(tile);
                        foreach (var e in prop.Value)
                            buildings.Add(settlement, NamedResource<Building>.Obtain(((string)e)));
                    }
                },
                () =>
                {
                    foreach (var prop in ((JObject)root["Improvements"]).Properties())
                    {
                        var tile = WorldMap.Get(prop.Name);
                        foreach (var e in prop.Value)
                            // Using conversion from string, converting to Improvement
                            improvements.Add(tile, (Improvement)((string)e));
                    }
                });
        }

        /// <summary>
        /// Serializes all the information in the world and writes it using the specified
        /// JsonWriter.
        /// </summary>
        /// <param name="w">The writer used to store the data.</param>
        /// <param name="detailLevel">The amount of detail is to be writen.</param>
        /// <exception cref="ArgumentNullException"><paramref name="w"/> is null.</exception>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);

            w.WriteStartObject();

            w.WritePropertyName("Name");
            w.WriteValue(name);

            // The map is written only once it exists, so the output can lack a WorldMap property.
            if (wmap != null)
            {
                w.WritePropertyName("WorldMap");
                wmap.Serialize(w, detailLevel);
            }

            w.WritePropertyName("Units");
            w.WriteStartArray();
            foreach (Unit unit in units)
                unit.Serialize(w, detailLevel);
            w.WriteEndArray();

            w.WritePropertyName("UnitGroups");
            w.WriteStartArray();
            foreach (UnitGroup group in unitGroups)
                group.Serialize(w, detailLevel);
            w.WriteEndArray();

            w.WritePropertyName("Settlements");
            w.WriteStartArray();
            foreach (Settlement settlement in settlements)
                settlement.Serialize(w, detailLevel);
            w.WriteEndArray();

            // Buildings are keyed by the settlement's tile name, because settlements have no
            // separate key in this format. Deserialize resolves that name back to a settlement.
            w.WritePropertyName("Buildings");
            w.WriteStartObject();
            foreach (Settlement settlement in buildings.Keys)
            {
                // Every settlement key must have a distinct tile name, or two properties in this
                // object would share a name.
                w.WritePropertyName(settlement.Location.Name);
                w.WriteStartArray();
                foreach (Building building in buildings.GetValues(settlement))
                    w.WriteValue(building.Name);
                w.WriteEndArray();
            }
            w.WriteEndObject();

            w.WritePropertyName("Improvements");
            w.WriteStartObject();
            foreach (Tile tile in improvements.Keys)
            {
                w.WritePropertyName(tile.Name);
                w.WriteStartArray();
                foreach (Improvement improvement in improvements.GetValues(tile))
                    w.WriteValue(improvement.Name);
                w.WriteEndArray();
            }
            w.WriteEndObject();

            w.WriteEndObject();
        }

        /// <summary>
        /// Populates the specified <see cref="Hasher"/> with relevant data needed for
        /// the checksum. This method calls <see cref="Hasher.UpdateMany"/> and passes
        /// the appropriate data. Note that the hasher must be run in the same order given here.
        /// </summary>
        /// <param name="h">The <see cref="Hasher"/> to populate with the relevant data.</param>
        /// <seealso cref="Hasher.UpdateMany"/>
        /// <exception cref="ArgumentNullException"><paramref name="h"/> is null.</exception>
        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);

            // Units and groups are hashed in list order, so two worlds that hold the same units in
            // a different order produce different checksums. Deserialize rebuilds both lists in
            // file order, which keeps a save and its reload consistent.
            h.UpdateMany(units);
            h.UpdateMany(unitGroups);

            // Settlements are ordered by the Index of their location tile. Only one settlement can
            // stand on a tile, so this gives a total order over keys. Buildings within one
            // settlement keep the dictionary's own order.
            foreach (var pair in buildings.OrderBy(pair => pair.Key.Location.Index))
            {
                h.Update(pair.Key.Location.Index);
                h.Update(pair.Value.Name);
            }

            foreach (var pair in improvements.OrderBy(pair => pair.Key.Index))
            {
                h.Update(pair.Key.Index);
                h.Update(pair.Value.Name);
            }
        }
    }
}
