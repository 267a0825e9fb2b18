/*
 * Checks the core game rules as xUnit facts, each starting from a fresh game or freshly loaded
 * resources through TestGame and then driving tiles, units, queues, trades and paths through the
 * public world API. Facts that depend on a turn passing call TestGame.EndTurn and then read the
 * resulting state. The Neighbour helper picks a Rome-owned land tile in a straight line from the
 * capital, with neither it nor the tile before it on a river or water, so yield, cost and road
 * facts start from predictable terrain.
 */
using System.Collections.Generic;
using System.Linq;
using Empires.Core;
using Xunit;

namespace Empires.Tests
{
	/// <summary>The rules that Improvement, OnLandform, the landform classes and the game's objects carry.</summary>
	public class GameClassesTests
	{
		/// <summary>A land tile of the empire next to its capital, off rivers, one step along a row or column.</summary>
		static Tile Neighbour(Tile capital, int steps = 1) =>
			new[] { (0, 1), (0, -1), (1, 0), (-1, 0) }
				.Select(d => (near: capital.Adjust(d.Item1, d.Item2), far: capital.Adjust(d.Item1 * steps, d.Item2 * steps)))
				.First(p => p.far != null && !p.far.Landscape.IsWater && !p.near.Landscape.IsWater && p.far.Owner == capital.Owner &&
				            !p.far.IsOnRiver() && !p.near.IsOnRiver()).far;

		/// <summary>
		/// The land set holds Plain and Grassland and the water set Deep Ocean and Ocean; | takes
		/// their union and &amp; their intersection, so the two disjoint sets joined by &amp; allow
		/// neither tile, while "All" joined by &amp; with water still allows the ocean.
		/// </summary>
		[Fact]
		public void OnLandformAllowsItsLandscapesCombinedWithOrAndAnd()
		{
			World world = TestGame.NewGame();
			// The facts below rely on A1 being one of the water set's landscapes.
			Tile ocean = world.WorldMap.Get("A1");
			Tile plain = world.WorldMap.Tiles.First(t => t.Landscape.Name == "Plain");
			OnLandform land = TestGame.Landform("[\"Plain\", \"Grassland\"]");
			OnLandform water = TestGame.Landform("[\"Deep Ocean\", \"Ocean\"]");

			Assert.True(land.Allowed(plain));
			Assert.False(land.Allowed(ocean));
			Assert.True((land | water).Allowed(ocean) && (land | water).Allowed(plain));
			Assert.False((land & water).Allowed(plain) || (land & water).Allowed(ocean));
			Assert.True((TestGame.Landform("\"All\"") & water).Allowed(ocean));
			// A default OnLandform allows no landscape until SetTo(true) opens it to all of them.
			Assert.False(new OnLandform().Allowed(plain));
			var everything = new OnLandform();
			everything.SetTo(true);
			Assert.True(everything.Allowed(ocean) && everything.Allowed(plain));
		}

		[Fact]
		public void ATilesValuesDefenceAndMovementCostComeFromItsLandform()
		{
			World world = TestGame.NewGame();
			Tile capital = TestGame.Capital(TestGame.Rome).Location;
			Tile tile = Neighbour(capital);
			tile.Landscape = NamedResource<Landscape>.Obtain("Grassland");
			tile.Relief = NamedResource<Relief>.Obtain("Flat");
			// Clearing flora and resource before UpdateValues leaves bare holding the yields of
			// flat grassland alone, the baseline the later differences are measured from.
			tile.Flora = null;
			tile.Resource = null;
			tile.UpdateValues();
			TileValues bare = tile.Values;
			Unit warrior = world.CreateUnit(NamedResource<UnitType>.Obtain("Warrior"), TestGame.Rome, capital);
			// Cost reads Goal on the path's last step, the movement cost gathered from the capital
			// to the tile.
			double Cost() => warrior.GetPath(capital, tile).Last().Goal;
			Assert.Equal(1, Cost());

			tile.Relief = NamedResource<Relief>.Obtain("Hill");
			tile.Flora = NamedResource<Flora>.Obtain("Forest");
			// The river lies between capital and tile, so it both adds commerce to the tile and is
			// crossed by the warrior's path.
			world.WorldMap.AddRiver(capital, tile);
			world.CreateImprovement("Farm", tile);
			tile.UpdateValues();

			Assert.Equal(bare.Production + 2, tile.Values.Production); // hill and forest
			Assert.Equal(bare.Commerce + 1, tile.Values.Commerce); // river
			Assert.Equal(bare.Population + 1, tile.Values.Population); // farm
			Assert.Equal(50, tile.DefenceValue());
			Assert.Equal(4, Cost()); // landscape, hill, forest and the river crossed
			// With a road on the tile the same move costs 2 instead of 4.
			world.CreateImprovement("Road", tile);
			Assert.Equal(2, Cost());
		}

		[Fact]
		public void AMineProducesIronOnlyWhileConnectedToASettlement()
		{
			World world = TestGame.NewGame();
			Empire rome = TestGame.Rome;
			Tile capital = TestGame.Capital(rome).Location;
			// Two steps out in a straight line, so exactly one tile lies between the mine and the
			// capital.
			Tile far = Neighbour(capital, 2);
			// The tile adjacent to both that shares far's row or column is the gap a road has to
			// fill.
			Tile between = world.WorldMap.Tiles.First(t => t.IsAdjacent(capital) && t.IsAdjacent(far) && (t.Row == far.Row || t.Column == far.Column));
			Resource iron = NamedResource<Resource>.Obtain("Iron");
			far.Resource = iron;
			world.CreateImprovement("Mine", far);

			// Without a road the mine is not connected, so a turn passes with Rome holding no
			// iron.
			TestGame.EndTurn();
			Assert.Equal(0, rome.ResourceManager.Amount(iron));

			// The road on the gap joins mine and capital, and the next turn yields one iron.
			world.CreateImprovement("Road", between);
			TestGame.EndTurn();
			Assert.Equal(1, rome.ResourceManager.Amount(iron));
		}

		[Fact]
		public void WorkersBuildAQueuedImprovement()
		{
			World world = TestGame.NewGame();
			Tile tile = Neighbour(TestGame.Capital(TestGame.Rome).Location);
			tile.Landscape = NamedResource<Landscape>.Obtain("Plain");
			// The worker stands on the very tile it is to improve.
			Unit worker = world.CreateUnit(NamedResource<UnitType>.Obtain("Worker"), TestGame.Rome, tile);
			Assert.True(worker.EnqueueMission("Build Improvement"));
			Assert.True(tile.ImprovementQueue.CanAdd("Farm"));
			Assert.False(tile.ImprovementQueue.CanAdd("Harbour")); // harbours stand on water
			tile.ImprovementQueue.AddItem("Farm");

			// The farm stays unbuilt through three turns, appears at the end of the fourth, and
			// its entry leaves the queue.
			for (int turn = 1; turn < 4; turn++)
			{
				TestGame.EndTurn();
				Assert.False(world.ImprovementExists("Farm", tile));
			}
			TestGame.EndTurn();
			Assert.True(world.ImprovementExists("Farm", tile));
			Assert.Empty(tile.ImprovementQueue.Items);
		}

		[Fact]
		public void QueueIdsStayUniqueAfterItemsAreReordered()
		{
			TestGame.NewGame();
			UnitQueue queue = TestGame.Capital(TestGame.Rome).UnitQueue;
			UnitType warrior = NamedResource<UnitType>.Obtain("Warrior");
			var first = queue.AddItem(warrior);
			var second = queue.AddItem(warrior);
			// The swap reorders the first two items; the third item's id must still differ from
			// both, and Get must find it by that id.
			queue.PositionSwap(first, second);
			var third = queue.AddItem(warrior);

			Assert.Equal(3, queue.Items.Select(item => item.Id).Distinct().Count());
			Assert.Same(third, queue.Get(third.Id));
		}

		[Fact]
		public void ResourceSumsAndDifferencesKeepWhatOneSideDoesNotList()
		{
			TestGame.Load();
			Resource iron = NamedResource<Resource>.Obtain("Iron");
			// Money 10 and iron 5; subtracting or adding iron 2 leaves money at 10 and gives iron
			// 3 or 7.
			var table = new ResourceDictionary { [TestGame.Money] = 10, [iron] = 5 };
			var ironOnly = new Dictionary<Resource, int> { [iron] = 2 };

			Assert.Equal((10, 3), (Resource.Minus(table, ironOnly)[TestGame.Money], Resource.Minus(table, ironOnly)[iron]));
			Assert.Equal((10, 7), (Resource.Add(table, ironOnly)[TestGame.Money], Resource.Add(table, ironOnly)[iron]));
			// Subtracting a resource the empty table does not list throws an EmpiresException.
			Assert.Throws<EmpiresException>(() => Resource.Minus(new ResourceDictionary(), ironOnly));
		}

		[Fact]
		public void ACitysDefenceKeepsItsDamageWhenItsValuesAreUpdated()
		{
			World world = TestGame.NewGame();
			Settlement capital = TestGame.Capital(TestGame.Rome);
			Assert.True(world.CreateBuilding("Walls", capital));
			int maximum = capital.MaximumDefenceValue();
			// New walls' defence comes as the city recovers, a tenth of the maximum a turn.
			for (int turn = 0; turn < 20 && capital.Defence < maximum; turn++)
				TestGame.EndTurn();
			Assert.Equal(maximum, capital.Defence);

			// The 10 points of damage must survive UpdateValues, so defence ends 10 below the
			// maximum instead of returning to it.
			capital.ReceiveDefenceDamage(10);
			capital.UpdateValues();
			Assert.Equal(maximum - 10, capital.Defence);
		}

		[Fact]
		public void TradesMoveRequestedItemsToTheOffererAndOnlyWhileTheyCanStillBePerformed()
		{
			TestGame.NewGame();
			Empire rome = TestGame.Rome, carthage = Game.Universe.GetEmpire("Carthage");
			// Each side trades a tile beside its own capital that it owns.
			Tile romes = TestGame.Capital(rome).Location.SurroundingTiles1(false).First(t => t.Owner == rome);
			Tile carthages = TestGame.Capital(carthage).Location.SurroundingTiles1(false).First(t => t.Owner == carthage);

			Trade trade = rome.TradeManager.CreateTrade(carthage);
			trade.Offering.Add(new TileTradeItem(romes));
			trade.Requesting.Add(new TileTradeItem(carthages));
			// A tile already on the offering side cannot also be requested.
			Assert.Throws<EmpiresException>(() => trade.Requesting.Add(new TileTradeItem(romes)));
			rome.TradeManager.Offer(trade);
			carthage.TradeManager.Accept(trade);
			// Accepting swaps the two owners: Rome's tile goes to Carthage and Carthage's to Rome.
			Assert.Equal((carthage, rome), (romes.Owner, carthages.Owner));

			// The offered tile is lost before the trade is accepted: nothing moves.
			Trade stale = carthage.TradeManager.CreateTrade(rome);
			stale.Offering.Add(new TileTradeItem(romes));
			stale.Requesting.Add(new TileTradeItem(carthages));
			carthage.TradeManager.Offer(stale);
			// After the first trade Carthage owns romes, which is why it can offer it back;
			// clearing the owner here is what leaves the trade unperformable.
			romes.Owner = null;
			Assert.Throws<EmpiresException>(() => rome.TradeManager.Accept(stale));
			Assert.Equal((null, rome), (romes.Owner, carthages.Owner));
		}

		[Fact]
		public void APathGoesOnPastATileOfTheSameFitnessAsAnother()
		{
			// From S the two diagonal tiles ahead have the same fitness; the one on one side is a
			// dead end, the other leads on to E. Both sides are tried, as either may come first.
			// A start with a free block around it is looked for in new games, as the empires start at random.
			foreach (int side in new[] { -1, 1 })
			{
				World world;
				Tile start;
				// Rows -2 to 2 and columns -1 to 5 around a tile cover the start, the end four
				// columns on, and a border of tiles around the corridor.
				IEnumerable<Tile> Block(Tile t) =>
					from row in Enumerable.Range(-2, 5) from column in Enumerable.Range(-1, 7) select t.Adjust(row, column);
				do
				{
					world = TestGame.NewGame();
					// A candidate needs every block tile to exist, be unowned, carry no units and
					// lie off rivers; if none qualifies, a new game is made and searched.
					start = world.WorldMap.Tiles.FirstOrDefault(t => Block(t).All(b => b != null && b.Owner == null && !b.UnitsOn.Any() && !b.IsOnRiver()));
				}
				while (start == null);
				foreach (Tile b in Block(start))
				{
					// Every block tile is discovered by Rome and turned to bare ocean before the
					// corridor is laid over it.
					TestGame.Rome.DiscoverTile(b);
					(b.Landscape, b.Relief, b.Flora) = (NamedResource<Landscape>.Obtain("Ocean"), null, null);
				}
				Tile end = start.Adjust(0, 4);
				// The corridor runs start, both diagonals in column 1, then the -side row through
				// columns 2 and 3 to end at column 4; the side diagonal has no land beyond it.
				foreach (Tile land in new[] { start, start.Adjust(side, 1), start.Adjust(-side, 1), start.Adjust(-side, 2), start.Adjust(-side, 3), end })
					(land.Landscape, land.Relief) = (NamedResource<Landscape>.Obtain("Grassland"), NamedResource<Relief>.Obtain("Flat"));
				Unit warrior = world.CreateUnit(NamedResource<UnitType>.Obtain("Warrior"), TestGame.Rome, start);

				// The path has to reach end whichever of the two equal diagonals the search takes
				// up first.
				Assert.Same(end, warrior.GetPath(start, end).Last().Tile);
			}
		}

		[Fact]
		public void AGroupLetsGoOfACarrierThatCarriesNothing()
		{
			World world = TestGame.NewGame();
			Tile ocean = world.WorldMap.Tiles.First(t => t.Landscape.Name == "Ocean");
			UnitType galley = NamedResource<UnitType>.Obtain("Galley");
			Unit[] galleys = { world.CreateUnit(galley, TestGame.Rome, ocean), world.CreateUnit(galley, TestGame.Rome, ocean) };
			UnitGroup group = world.CreateUnitGroup(TestGame.Rome, ocean, galleys);

			// Removing one of two galleys that carry nothing ungroups it and leaves a single
			// member.
			group.Remove(galleys[0]);
			Assert.False(galleys[0].IsGrouped);
			Assert.Single(group.Members);
		}
	}
}
