using System.Linq;
using Empires.Core;
using Xunit;

namespace Empires.Tests
{
	/// <summary>The rules that Improvement, OnLandform and the landform classes carry.</summary>
	public class GameClassesTests
	{
		/// <summary>A land tile of the empire next to its capital, off rivers, one step along a row or column.</summary>
		static Tile Neighbour(Tile capital, int steps = 1) =>
			new[] { (0, 1), (0, -1), (1, 0), (-1, 0) }
				.Select(d => (near: capital.Adjust(d.Item1, d.Item2), far: capital.Adjust(d.Item1 * steps, d.Item2 * steps)))
				.First(p => p.far != null && !p.far.Landscape.IsWater && !p.near.Landscape.IsWater && p.far.Owner == capital.Owner &&
				            !p.far.IsOnRiver() && !p.near.IsOnRiver()).far;

		[Fact]
		public void OnLandformAllowsItsLandscapesCombinedWithOrAndAnd()
		{
			World world = TestGame.NewGame();
			Tile ocean = world.WorldMap.Get("A1");
			Tile plain = world.WorldMap.Tiles.First(t => t.Landscape.Name == "Plain");
			OnLandform land = TestGame.Landform("[\"Plain\", \"Grassland\"]");
			OnLandform water = TestGame.Landform("[\"Deep Ocean\", \"Ocean\"]");

			Assert.True(land.Allowed(plain));
			Assert.False(land.Allowed(ocean));
			Assert.True((land | water).Allowed(ocean) && (land | water).Allowed(plain));
			Assert.False((land & water).Allowed(plain) || (land & water).Allowed(ocean));
			Assert.True((TestGame.Landform("\"All\"") & water).Allowed(ocean));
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
			tile.Flora = null;
			tile.Resource = null;
			tile.UpdateValues();
			TileValues bare = tile.Values;
			Unit warrior = world.CreateUnit(NamedResource<UnitType>.Obtain("Warrior"), TestGame.Rome, capital);
			double Cost() => warrior.GetPath(capital, tile).Last().Goal;
			Assert.Equal(1, Cost());

			tile.Relief = NamedResource<Relief>.Obtain("Hill");
			tile.Flora = NamedResource<Flora>.Obtain("Forest");
			world.WorldMap.AddRiver(capital, tile);
			world.CreateImprovement("Farm", tile);
			tile.UpdateValues();

			Assert.Equal(bare.Production + 2, tile.Values.Production); // hill and forest
			Assert.Equal(bare.Commerce + 1, tile.Values.Commerce); // river
			Assert.Equal(bare.Population + 1, tile.Values.Population); // farm
			Assert.Equal(50, tile.DefenceValue());
			Assert.Equal(4, Cost()); // landscape, hill, forest and the river crossed
			world.CreateImprovement("Road", tile);
			Assert.Equal(2, Cost());
		}

		[Fact]
		public void AMineProducesIronOnlyWhileConnectedToASettlement()
		{
			World world = TestGame.NewGame();
			Empire rome = TestGame.Rome;
			Tile capital = TestGame.Capital(rome).Location;
			Tile far = Neighbour(capital, 2);
			Tile between = world.WorldMap.Tiles.First(t => t.IsAdjacent(capital) && t.IsAdjacent(far) && (t.Row == far.Row || t.Column == far.Column));
			Resource iron = NamedResource<Resource>.Obtain("Iron");
			far.Resource = iron;
			world.CreateImprovement("Mine", far);

			TestGame.EndTurn();
			Assert.Equal(0, rome.ResourceManager.Amount(iron));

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
			Unit worker = world.CreateUnit(NamedResource<UnitType>.Obtain("Worker"), TestGame.Rome, tile);
			Assert.True(worker.EnqueueMission("Build Improvement"));
			Assert.True(tile.ImprovementQueue.CanAdd("Farm"));
			Assert.False(tile.ImprovementQueue.CanAdd("Harbour")); // harbours stand on water
			tile.ImprovementQueue.AddItem("Farm");

			for (int turn = 1; turn < 4; turn++)
			{
				TestGame.EndTurn();
				Assert.False(world.ImprovementExists("Farm", tile));
			}
			TestGame.EndTurn();
			Assert.True(world.ImprovementExists("Farm", tile));
			Assert.Empty(tile.ImprovementQueue.Items);
		}
	}
}
