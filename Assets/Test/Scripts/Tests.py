# The test program's script tests, named in Bindings.json. Together they also set up the game
# that the server loads: two empires, each with a settlement and units.

def first_world():
    return list(Game.Universe.Worlds)[0]

def check(condition):
    return Result.Succeeded if condition else Result.Failed

def test_create_empires():
    world = first_world()
    for name, colour, naming in (("Rome", "Red", "Northern"), ("Carthage", "Blue", "Southern")):
        Game.Universe.CreateEmpire(world, name, colour, SettlementNames.Obtain(naming), Difficulty.Obtain("Normal"),
                                   List[Trait]([Trait.Obtain("Industrious")]))
    empires = Game.Universe.Empires
    return check(empires.Count == 2 and all(len(list(e.OwnedSettlements)) == 1 and len(list(e.OwnedUnits)) == 2 for e in empires))

def test_settle():
    # A settler founds a second settlement for Rome away from its capital.
    world = first_world()
    rome = Game.Universe.GetEmpire("Rome")
    site = next(t for t in world.WorldMap.Tiles if t.Owner is None and world.CanCreateSettlement(t)
                and not t.SurroundingTiles(1, True).Any(lambda n: n.Owner is not None))
    settler = world.CreateUnit(UnitType.Obtain("Settler"), rome, site)
    settled = settler.EnqueueMission(UnitMission.Obtain("Settle"))
    return check(settled and site.HasSettlement() and site.Owner == rome and len(list(rome.OwnedSettlements)) == 2)

def test_queues():
    # Every empire queues what its capital can build and train.
    for empire in Game.Universe.Empires:
        capital = list(empire.OwnedSettlements)[0]
        capital.BuildingQueue.AddItem(Building.Obtain("Granary"))
        capital.UnitQueue.AddItem(UnitType.Obtain("Settler"))
    return check(all(list(e.OwnedSettlements)[0].BuildingQueue.Items.Count == 1 for e in Game.Universe.Empires))

def test_end_turn():
    turn = Game.TurnCount
    for empire in Game.Universe.Empires:
        empire.EndTurn = True
    Game.EndTurn()
    return check(Game.TurnCount == turn + 1)
