namespace Empires.Core
{
  using Crypto;
  using Event;
  using Map;
  using Empires.Utils;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;
  using Serialization;
  using System;
  using System.Collections.Generic;
  using System.Diagnostics.Contracts;
  using System.IO;
  using System.Linq;
  using System.Threading.Tasks;

  /// <summary>
  /// The collection of empires, settlements, units etc. which constitutes the complete game.
  /// Also contains the world map.
  /// </summary>
  public sealed class Universe : IDeserializable, ISerializable, IHashable
  {
    #region Empires

    /// <summary>
    /// Gets the collection of empires in this universe.
    /// </summary>
    /// <value>
    /// The collection of empires in this universe.
    /// </value>
    [Pure]
    public IReadOnlyList<Empire> Empires { get { return empires; } }

    /// <summary>
    /// Gets the empire with the given name.
    /// </summary>
    /// <param name="name">The name of the empire to find.</param>
    /// <returns>The empire with the given name.</returns>
    [Pure]
    public Empire GetEmpire(string name)
    {
      // Lookup is by exact, case-sensitive name match; an unknown name throws rather than
      // returning null, so callers never need a null check.
      Contract.Requires<ArgumentNullException>(name != null, "name");
      Contract.Ensures(Contract.Result<Empire>() != null);

      var empire = empires.FirstOrDefault(
          (Empire e) => e.Name == name);
      if (empire == null)
      {
        throw new EmpiresException("No empire called '" + name + "'");
      }

      return empire;
    }

    /// <summary>
    /// Removes the specified empire from the game.
    /// This will abandon all of their settlements, units etc.
    /// This method also removes the empire from its team.
    /// </summary>
    /// <param name="empire">The empire to remove.</param>
    public void RemoveEmpire(Empire empire)
    {
      Contract.Requires<ArgumentNullException>(empire != null);
      Contract.Ensures(!Empires.Contains(empire));
      Contract.Ensures(Contract.ForAll(Worlds, (World w) =>
        Contract.ForAll(w.Settlements, (Settlement s) => s.Owner != empire)));
      Contract.Ensures(Contract.ForAll(Worlds, (World w) =>
        Contract.ForAll(w.WorldMap.Tiles, (Tile t) => t.Owner != empire)));
      Contract.Ensures(Contract.ForAll(Worlds, (World w) =>
        Contract.ForAll(w.UnitGroups, (UnitGroup u) => u.Owner != empire)));
      Contract.Ensures(Contract.ForAll(Worlds, (World w) =>
        Contract.ForAll(w.Units, (Unit u) => u.Owner != empire)));
      Contract.Ensures(
          Contract.ForAll(Game.Teams, (Team t) => Contract.ForAll(t.Members, (Empire em) => em != empire)));

      // The event is raised before anything is torn down, so handlers still see the empire with
      // its settlements, tiles, units and team intact.
      Event.Manager.Handle("RemoveEmpire", new Event.Arg("Empire", empire));

      foreach (var world in worlds)
      {
        // Each collection is copied with ToArray because the Remove calls change the live
        // collection, and enumerating it directly would fail mid-loop.
        foreach (var settlement in world.Settlements.ToArray())
        {
          if (settlement.Owner == empire)
          {
            world.RemoveSettlement(settlement.Location);
          }
        }

        // Settlements are removed before tiles are abandoned and units removed, all per world, so
        // the Ensures clauses hold for every world once the loop ends.
        foreach (var tile in world.WorldMap)
        {
          if (tile.Owner == empire)
          {
            empire.AbandonTile(tile);
          }
        }

        foreach (var group in world.UnitGroups.ToArray())
        {
          if (group.Owner == empire)
          {
            world.RemoveUnitGroup(group);
          }
        }

        foreach (var unit in world.Units.ToArray())
        {
          if (unit.Owner == empire)
          {
            world.RemoveUnit(unit);
          }
        }
      }

      {
        // The empire leaves its team, and a team left with no members is deleted so no empty teams
        // remain.
        var team = empire.Team;
        if (team != null)
        {
          team.Remove(empire);

          if (!team.Members.Any())
          {
            Game.RemoveTeam(team);
          }
        }

        // The empire leaves the list before diplomacy is refreshed, so every remaining empire
        // drops its relations with it.
        empires.Remove(empire);

        UpdateAllEmpireDiplomacy();
      }
    }

    /// <summary>
    /// Creates and adds the empire to the game.
    /// </summary>
    /// <remarks>
    /// The empire will get it's own new team.
    /// </remarks>
    /// <param name="world">The world the empire is in.</param>
    /// <param name="name">The name of the empire. This must be unique.</param>
    /// <param name="colour">The resource name of the empire's colour.</param>
    /// <param name="naming">The resource name of the empire's settlement naming convention.</param>
    /// <param name="difficulty">The difficult level of the empire. Note in the range 1-5 inclusive.</param>
    /// <param name="traits">THe zero or more names of the traits to apply.</param>
    /// <returns>A new and unique empire.</returns>
    public Empire CreateEmpire(
        World world,
        string name,
        string colour,
        SettlementNames naming,
        Difficulty difficulty,
        IEnumerable<Trait> traits)
    {
      Contract.Requires<ArgumentNullException>(world != null);
      // Both overloads reject a null or empty name and colour; uniqueness of both is checked later
      // by the team overload.
      Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(name));
      Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(colour));
      Contract.Requires<ArgumentNullException>(naming != null);
      Contract.Requires<ArgumentNullException>(difficulty != null);
      Contract.Requires<ArgumentNullException>(traits != null);
      Contract.Requires<ArgumentNullException>(Contract.ForAll(traits, trait => trait != null));
      Contract.Ensures(Contract.Exists(empires, e => e.Name == name));
      Contract.Ensures(Contract.Result<Empire>() != null);
      Contract.Ensures(Contract.Result<Empire>().Team != null);
      Contract.Ensures(Contract.Result<Empire>().Team.Members.Contains(Contract.Result<Empire>()));
      Contract.Ensures(Contract.Result<Empire>().History != null);

      // A fresh team is made for each empire created here. If creation fails for any reason the
      // team is removed again and the exception rethrown, so a failed call leaves no orphan team.
      var team = Game.CreateTeam();
      try
      {
        return CreateEmpire(world, team, name, colour, naming, difficulty, traits);
      }
      catch
      {
        Game.RemoveTeam(team);
        throw;
      }
    }

    /// <summary>
    /// Creates and adds the empire to the game.
    /// </summary>
    /// <param name="world">The world the empire is in.</param>
    /// <param name="team">The team that the empire will be in.</param>
    /// <param name="name">The name of the empire. This must be unique.</param>
    /// <param name="colour">The resource name of the empire's colour. This must be unique.</param>
    /// <param name="naming">The resource name of the empire's settlement naming convention.</param>
    /// <param name="difficulty">The difficult level of the empire. Note in the range 1-5 inclusive.</param>
    /// <param name="traits">THe zero or more names of the traits to apply.</param>
    /// <returns>A new and unique empire.</returns>
    public Empire CreateEmpire(
        World world,
        Team team,
        string name,
        string colour,
        SettlementNames naming,
        Difficulty difficulty,
        IEnumerable<Trait> traits)
    {
      Contract.Requires<ArgumentNullException>(world != null);
      Contract.Requires<ArgumentNullException>(team != null);
      Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(name));
      Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(colour));
      Contract.Requires<ArgumentNullException>(naming != null);
      Contract.Requires<ArgumentNullException>(difficulty != null);
      Contract.Requires<ArgumentNullException>(traits != null);
      Contract.Requires<ArgumentNullException>(Contract.ForAll(traits, trait => trait != null));
      Contract.Ensures(Contract.Exists(empires, e => e.Name == name));
      Contract.Ensures(Contract.Result<Empire>() != null);
      Contract.Ensures(Contract.Result<Empire>().Team == team);
      Contract.Ensures(Contract.Result<Empire>().Team.Members.Contains(Contract.Result<Empire>()));
      Contract.Ensures(Contract.Result<Empire>().History != null);

      // The trait count must equal the configured "EmpireTraits" value exactly; both fewer and
      // more are rejected. The check runs before any state changes.
      var traitCount = (int)GameResources.Config["EmpireTraits"];
      if (traits.Count() != traitCount)
      {
        throw new EmpiresException(
            "An incorrect number of empire traits were specified (" + traits.Count() + "). Please supply " +
                traitCount);
      }

      // The colour resource is resolved before the uniqueness check, so the check compares
      // resolved colours rather than resource names.
      var empireColour = NamedResource<EmpireColour>.Obtain(colour);

      // Check that the new empire has a unique name
      if (empires.Any((Empire em) => em.Name == name))
      {
        throw new EmpiresException("The empire name `" + name + "' is not unique.");
      }

      // Check that the new empire has a unique colour
      if (empires.Any((Empire em) => em.Colour == empireColour))
      {
        throw new EmpiresException("The empire colour `" + colour + "' is not unique.");
      }

      Contract.Assert(empires.All((Empire e) => e.Name != name));

      var empire = new Empire(name, team, (EmpireColour)colour, naming, difficulty, traits);

      Contract.Assert(!empires.Contains(empire));

      // If setup fails, for example when no free tile can be found, the empire is taken out of the
      // list again so the universe is left unchanged.
      try
      {
        SetupEmpire(world, empire);
      }
      catch (Exception)
      {
        empires.Remove(empire);

        throw;
      }

      return empire;
    }
    #endregion Empires

    #region Setup Empire

    private void SetupEmpire(World world, Empire empire)
    {
      // The empire is added before the tile is chosen and diplomacy is refreshed, so the refresh
      // includes the new empire in every empire's relations.
      empires.Add(empire);

      Contract.Assert(Contract.Exists(empires, e => e == empire));

      var tile = ChooseInitialTile(world);

      UpdateAllEmpireDiplomacy();

      // The chosen tile is only passed on through the event; this method itself does not assign it
      // to the empire or found a settlement on it.
      Event.Manager.Handle("CreateEmpire", new Event.Arg("Empire", empire), new Event.Arg("Tile", tile));
    }

    [Pure]
    private static Tile ChooseInitialTile(World world)
    {
      // Up to 100 random picks are tried first. This is cheap when most of the map is free, and
      // the full scan below only runs when these all miss.
      for (var i = 0; i != 100; i++)
      {
        var tile = world.WorldMap.Tiles[Game.RandomInRange(0, world.WorldMap.Tiles.Count)];
        if (tile.Owner == null &&
            world.CanCreateSettlement(tile))
        {
          return tile;
        }
      }

      return ChooseInitialTileExhaustive(world);
    }

    [Pure]
    private static Tile ChooseInitialTileExhaustive(World world)
    {
      // Every unowned tile that can take a settlement is collected, so failure here means no valid
      // start exists anywhere on the world and creation is aborted.
      var tiles = world.WorldMap.Tiles
          .AsParallel()
          .Where((Tile tile) => tile.Owner == null)
          .Where(world.CanCreateSettlement)
          .ToArray();

      if (tiles.Length > 0)
      {
        return tiles[Game.RandomInRange(0, tiles.Count())];
      }

      throw new EmpiresException("No tiles for a new empire");
    }

    private void UpdateAllEmpireDiplomacy()
    {
      foreach (var empire in empires)
      {
        empire.Diplomacy.UpdateEmpires();
      }
    }
    #endregion Setup Empire

    #region World

    [Pure]
    public IEnumerable<World> Worlds { get { return worlds; } }

    public World GetWorld(string name)
    {
      Contract.Requires<ArgumentNullException>(name != null, "name");
      Contract.Ensures(Contract.Result<World>() != null);

      var world = worlds.FirstOrDefault((World w) => w.Name == name);
      if (world == null)
      {
        throw new EmpiresException("Unable to find a world called `" + name + "'");
      }

      return world;
    }

    #endregion World

    #region Religion

    [Pure]
    public IReadOnlyList<Religion> Religions
    {
      get { return religions; }
    }

    [Pure]
    public Religion GetReligion(string name)
    {
      Contract.Requires<ArgumentNullException>(name != null, "name");
      Contract.Ensures(Contract.Result<Religion>() != null);

      var religion = religions.FirstOrDefault((r) => r.Name == name);
      if (religion == null)
      {
        throw new EmpiresException("Unable to find a religion called `" + name + "'");
      }

      return religion;
    }

    public Religion CreateReligion(string name, Empire founder)
    {
      Contract.Requires<ArgumentNullException>(name != null, "name");
      Contract.Requires<ArgumentNullException>(founder != null, "founder");
      Contract.Ensures(Contract.Result<Religion>() != null);
      Contract.Ensures(Contract.Exists(religions, r => r.Name == name && r.Founder == founder));

      if (religions.Any((r) => r.Name == name))
      {
        throw new EmpiresException("A religion with the name " + name + " already exists.");
      }

      var religion = new Religion(name, founder);

      // A new religion gets a random diplomatic type, major and minor focus, nature and deity
      // type. The major and minor focus are drawn independently and may be equal.
      religion.Diplomacy = EnumExtension.RandomValue<Religion.DiplomaticType>();
      religion.MajorFocus = EnumExtension.RandomValue<Religion.FocusType>();
      religion.MinorFocus = EnumExtension.RandomValue<Religion.FocusType>();
      religion.Type = EnumExtension.RandomValue<Religion.Nature>();
      religion.Classification = EnumExtension.RandomValue<Religion.DeityType>();

      religions.Add(religion);
      return religion;
    }

    #endregion Religion

#region Unit
    [Pure]
    public Unit GetUnit(int id)
    {
      Contract.Ensures(Contract.Result<Unit>() != null);

      // Ids are looked up across all worlds, and the first match in world order is returned.
      var unit = worlds.SelectMany((world) => world.Units).FirstOrDefault((Unit u) => u.Id == id);
      if (unit == null)
      {
        throw new EmpiresException("Unable to find a unit with the id " + id);
      }

      return unit;
    }

    [Pure]
    public UnitGroup GetUnitGroup(int id)
    {
      Contract.Ensures(Contract.Result<UnitGroup>() != null);

      var group = worlds.SelectMany((world) => world.UnitGroups).FirstOrDefault((g) => g.Id == id);
      if (group == null)
      {
        throw new EmpiresException("Unable to find a unit group with the id " + id);
      }

      return group;
    }
#endregion Unit

    #region Tiles

    [Pure]
    public Tile GetTile(string location)
    {
      Contract.Requires<ArgumentNullException>(location != null);
      Contract.Ensures(Contract.Result<Tile>() != null);

      string world, column;
      int row;
      // The location string carries the world name as well as the column and row, so a tile can be
      // resolved without knowing its world in advance.
      Tile.ExtractWorldColumnAndRow(location, out world, out column, out row);

      return GetWorld(world).WorldMap.Get(column, row);
    }
    #endregion Tiles

    #region Map Generation

    public void LoadMap(string name, Map.Generator mapGenerator)
    {
      Contract.Requires<ArgumentNullException>(mapGenerator != null, "mapGenerator");
      Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(name), "name");
      Contract.Ensures(Contract.Exists(worlds, w => w.Name == name));

      var world = new World(name);
      // The world is registered before its map is built.
      worlds.Add(world);
      world.CreateWorldMap(mapGenerator);
      // Coasts are set before tile values are computed, so tile values can take the coasts into
      // account.
      world.WorldMap.UpdateCoasts();
      world.WorldMap.UpdateAllTileValues();
    }

    public void LoadMap(string name, string location, string map)
    {
      Contract.Requires<ArgumentNullException>(location != null, "location");
      Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(name), "name");
      Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(map), "map");
      Contract.Ensures(Contract.Exists(worlds, w => w.Name == name));

      var world = new World(name);

      // For example, location "data" and map "earth" read data/Maps/earth.json.
      using (var mapFile = System.IO.File.OpenText(Path.Combine(location, "Maps", map + ".json")))
      using (var reader = new JsonTextReader(mapFile))
      {
        var mapData = JObject.Load(reader);
        world.CreateWorldMap(mapData);
        // The map is first created from the file and then filled from the same data; coasts are
        // not recomputed here, so they come from the file.
        world.WorldMap.Deserialize(mapData);
        world.WorldMap.UpdateAllTileValues();
      }
      // Registered only once its map has loaded, so a missing or malformed file leaves no world.
      worlds.Add(world);
    }

    public void LoadMap(string location, string map)
    {
      // The world takes its name from the map.
      LoadMap(map, location, map);
    }
    #endregion Map Generation

    /// <summary>
    /// Provide the ability to determine a checksum of this game state.
    /// </summary>
    /// <param name="h">The checksum to use.</param>
    public void Hash(Hasher h)
    {
      Contract.Requires<ArgumentNullException>(h != null);

      // The order is empires, worlds, religions. Worlds contribute only their names, so
      // differences inside a world's map do not change the checksum.
      h.UpdateMany(empires);
      h.UpdateMany(worlds, world => world.Name);
      h.UpdateMany(religions);
    }

    #region Serialization

    public void Serialize(JsonWriter w, SerializeLevel detailLevel)
    {
      Contract.Requires<ArgumentNullException>(w != null);

      var writer = w;

      // Serialize the universe
      writer.WriteStartObject();

      // Serialize the worlds
      writer.WritePropertyName("Worlds");
      // Property order is Worlds, Empires, Religions. Deserialize reads by name, but it assumes
      // the Worlds array order matches world creation order.
      writer.WriteStartArray();

      foreach (var world in Worlds)
      {
        world.Serialize(w, detailLevel);
      }

      writer.WriteEndArray();

      // Serialize the empires
      writer.WritePropertyName("Empires");
      writer.WriteStartArray();

      foreach (var empire in empires)
      {
        empire.Serialize(w, detailLevel);
      }

      writer.WriteEndArray();

      // Serialize the religions
      writer.WritePropertyName("Religions");
      writer.WriteStartArray();

      foreach (var religion in religions)
      {
        religion.Serialize(w, detailLevel);
      }

      writer.WriteEndArray();

      // End object
      writer.WriteEndObject();
    }

    public void Deserialize(JToken root)
    {
      Contract.Requires<ArgumentNullException>(root != null);

      // Worlds, empires and religions are cleared before reading.
      worlds.Clear();
      empires.Clear();
      religions.Clear();

      var worldsToken = root["Worlds"];
      var empiresToken = root["Empires"];
      foreach (var worldRoot in worldsToken)
      {
        var world = new World((string)worldRoot["Name"]);

        worlds.Add(world);
        // Only the map shells are built in this pass. Tile contents are filled in later, once
        // empires exist, because tiles can refer to their owners.
        world.CreateWorldMap(worldRoot["WorldMap"]);
      }

      foreach (var empireRoot in empiresToken)
      {
        var name = (string)empireRoot["Name"];
        var team = Game.GetTeam((int)empireRoot["Team"]);
        var colour = NamedResource<EmpireColour>.Obtain((string)empireRoot["Colour"]);
        var naming = NamedResource<SettlementNames>.Obtain((string)empireRoot["SettlementNaming"]);
        var difficulty = NamedResource<Difficulty>.Obtain((string)empireRoot["Difficulty"]);
        IReadOnlyList<Trait> traits;
        GameResources.Read(empireRoot, "Traits", out traits);

        // Empires are first built as shells from name, team, colour, naming, difficulty and traits
        // only, so that religions, maps and worlds can resolve them by name.
        empires.Add(new Empire(name, team, colour, naming, difficulty, traits));
      }

      foreach (var religionRoot in root["Religions"])
      {
        // A religion's founder is looked up by name, so empires must already be in the list here;
        // an unknown founder throws.
        var religion = new Religion((string)religionRoot["Name"], GetEmpire((string)religionRoot["Founder"]));
        religion.Deserialize(religionRoot);

        religions.Add(religion);
      }

      // Deserialize the world maps and worlds
      foreach (var values in worldsToken.Zip(worlds, (left, right) => KeyValuePair.Create(left, right)))
      {
        var worldRoot = values.Key;
        var world = values.Value;
        world.WorldMap.Deserialize(worldRoot["WorldMap"]);
        world.Deserialize(worldRoot);
      }

      // Each empire's full state is read last, in parallel, once all worlds, maps and religions it
      // may refer to exist. Empires are matched by name, not by position.
      Parallel.ForEach(empiresToken, (e) => GetEmpire((string)e["Name"]).Deserialize(e));

      // Updating the LOS is safe since it only adds new information for tiles in LOS range of the
      // empire's only units and settlements which have just been deserialized.
      Parallel.ForEach(empires, e => e.UpdateLOS());

      // Tile values, settlement values and trade routes are derived data. They are recomputed only
      // after everything else is loaded, rather than read from the file.
      foreach (var world in Worlds)
      {
        world.WorldMap.UpdateAllTileValues();
        world.UpdateAllSettlementValues();
        foreach (var settlement in world.Settlements)
        {
          settlement.RecalculateTradeRoutes();
        }
      }
    }
    #endregion Serialization

    #region Invariants

    [ContractInvariantMethod]
    private void ObjectInvariant()
    {
      // Worlds, empires and religions each have unique names, since every lookup here is by name.
      Contract.Invariant(Contract.ForAll(worlds, w => w != null));
      Contract.Invariant(Contract.ForAll(religions, r => r != null));
      Contract.Invariant(Contract.ForAll(worlds, world =>
        Contract.ForAll(worlds, other => other == world || other.Name != world.Name)));
      Contract.Invariant(Contract.ForAll(empires, empire =>
        Contract.ForAll(empires, other => other == empire || other.Name != empire.Name)));
      Contract.Invariant(Contract.ForAll(religions, religion =>
        Contract.ForAll(religions, other => other == religion || other.Name != religion.Name)));
    }
    #endregion Invariants

    #region Fields
    private readonly List<Empire> empires = new List<Empire>();
    private readonly List<Religion> religions = new List<Religion>();
    private readonly List<World> worlds = new List<World>();
    #endregion
  }
}
