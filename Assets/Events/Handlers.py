# Event handlers: what the core leaves to the game's rules.

def set_up_empire(args):
    # A new empire gets its capital on the start tile, its difficulty's starting resources and
    # free technologies, and a worker and a warrior.
    empire = args["Empire"]
    tile = args["Tile"]
    tile.Owner = empire
    tile.World.CreateSettlement(tile)
    empire.ResourceManager.Add(empire.Difficulty.StartingResources)
    for tech in empire.Difficulty.FreeTechnologies:
        empire.SetResearched(tech)
    tile.World.CreateUnit(UnitType.Obtain("Worker"), empire, tile)
    tile.World.CreateUnit(UnitType.Obtain("Warrior"), empire, tile)
    empire.UpdateLOS()

def claim_settlement_land(args):
    # A settlement is named by its owner, has a road through it that connects it to the land
    # around, and claims the free tiles up to two beyond the city radius.
    settlement = args["Settlement"]
    empire = settlement.Owner
    settlement.Name = empire.NextSettlementName()
    settlement.Location.World.CreateImprovement(Improvement.Obtain("Road"), settlement.Location)
    for tile in settlement.Location.SurroundingTiles(GameResources.Config["CityRadius"] + 2, True):
        if tile.Owner is None:
            tile.Owner = empire
    settlement.ChooseFocus()

def choose_focus(args):
    # A settlement picks the tiles it works again whenever its population or focus changes.
    args["Settlement"].ChooseFocus()

def collect_income(args):
    # At the end of each turn every empire earns its settlements' commerce and trade routes.
    money = Resource.Obtain("Money")
    for empire in Game.Universe.Empires:
        empire.ResourceManager.Add(money, empire.SettlementIncome() + empire.TradeRouteIncome())

def refresh_values(args):
    # What the turn changed (research, improvements, workers) shows in every tile and settlement.
    for world in Game.Universe.Worlds:
        world.WorldMap.UpdateAllTileValues()
        world.UpdateAllSettlementValues()

# Line of sight follows tiles, units and groups as they change owner or move.
def update_sight(*empires):
    for empire in empires:
        if empire is not None:
            empire.UpdateLOS()

def tile_changed_owner(args):
    args["Tile"].UpdateValues()
    update_sight(args["Old"], args["New"])

def unit_sight_changed(args):
    update_sight(args["Unit"].Owner)

def group_sight_changed(args):
    update_sight(args["UnitGroup"].Owner)

def owners_sight_changed(args):
    update_sight(args["OldOwner"], args["NewOwner"])
