# The functions that the JSON files name: value predicates, unit missions, relations,
# victory conditions, speeds and building requirements.

def is_grassland(tile):
    return tile.Landscape.Name == "Grassland"

# Unit missions
def can_settle(unit, tile):
    return (tile.Owner is None or tile.Owner == unit.Owner) and tile.World.CanCreateSettlement(tile)

def settle(unit, tile):
    # The settler founds the settlement on its tile and is used up doing so.
    tile.Owner = unit.Owner
    tile.World.CreateSettlement(tile)
    tile.World.RemoveUnit(unit)

def keep_on(unit, tile):
    # Missions that last (explore, build an improvement, fortify) do their work by being held.
    pass

# Relations
def borders_apart(empire, other):
    return not any(n.Owner == other for t in empire.OwnedTiles for n in t.SurroundingTiles1())

# Victory conditions
def land_tiles(empire):
    return [t for w in Game.Universe.Worlds for t in w.WorldMap.Tiles if not t.Landscape.IsWater]

def domination_progress(empire):
    land = land_tiles(empire)
    return float(len([t for t in land if t.Owner == empire])) / len(land) if land else 0.0

def dominates(empire):
    return domination_progress(empire) >= 2.0 / 3.0

def conquest_progress(empire):
    others = [e for e in Game.Universe.Empires if e != empire]
    beaten = [e for e in others if not any(e.OwnedSettlements)]
    return float(len(beaten)) / len(others) if others else 1.0

def conquered_all(empire):
    return any(empire.OwnedSettlements) and conquest_progress(empire) >= 1.0

# Speeds
def normal_growth(population):
    # The food that a population eats each turn; the next person needs the next step.
    return 2.0 * population

def normal_year(turn):
    return -4000 + 20 * turn

def normal_era(turn):
    return "Ancient" if turn < 100 else "Classical"

# Buildings
def has_population_two(building, settlement):
    return settlement.Population >= 2
