using Empires.Core.Map.Util;
using System;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Core
{
    /// <summary>
    /// Represents a member of the pathfinding process, and the tile that it'll check.
    /// </summary>
    public sealed class PathMember : IComparable<PathMember>
    {
        public readonly Tile Tile;          // The tile, of course.
        public readonly PathMember Parent;   // The parent, if it exists.
        public readonly double Heuristic;          // An estimated cost to the end.
        public readonly double Goal;               // The known cost to get here.
        public readonly double Fitness;            // Goal+Heuristic, the value to be minimized.

        public PathMember(Movable movable, Tile start, Tile end, PathMember parent)
        {
            Contract.Requires<ArgumentNullException>(movable != null);
            Contract.Requires<ArgumentNullException>(start != null);
            Contract.Requires<ArgumentNullException>(end != null);

            Tile = start;
            Parent = parent;
            Heuristic = CalcHeuristic(end);
            Goal = CalcGoal(movable);
            Fitness = Heuristic + Goal + TileFitness();
        }

        static readonly double Sqrt2 = Math.Sqrt(2);

        [Pure]
        public int CompareTo(PathMember other)
        {
            // Equal fitness is common, so the tile breaks the tie; otherwise a sorted set keeps
            // only one of the members.
            int byFitness = Fitness.CompareTo(other.Fitness);
            return byFitness != 0 ? byFitness : Tile.Index.CompareTo(other.Tile.Index);
        }

        [Pure]
        double TileCost(Movable movable)
        {
            double cost = Tile.Landscape.MovementCost;
            if (Tile.Relief != null && movable.ShouldPayMovementCost(Tile.Relief)) cost += Tile.Relief.MovementCost;
            if (Tile.Flora != null && movable.ShouldPayMovementCost(Tile.Flora)) cost += Tile.Flora.MovementCost;
            if (Parent != null && movable.ShouldPayRiverMovementCost())
            {
                // Crossing a river edge between orthogonal neighbours pays the river cost once.
                if (Tile.HasRiver(Parent.Tile)) cost += GameResources.RiverMovementCost;
                else if (Tile.IsDiagonalAdjacent(Parent.Tile))
                {
                    // Get the intersection of both tiles adjacent tiles - 
                    // if Parent's and Tile's surrounding tiles are the same, then we can move across the river.
                    var commonTiles = Tile.AdjacentTiles.Intersect(Parent.Tile.AdjacentTiles).Where(tile => tile != null);
                    // A diagonal step pays the river cost if either tile has a river toward any
                    // tile adjacent to both.
                    if (commonTiles.Any(tile => Tile.HasRiver(tile) || Parent.Tile.HasRiver(tile)))
                        cost += GameResources.RiverMovementCost;
                }
            }

            double percentage = 100;
            foreach (var improvement in Tile.Improvements)
            {
                if (movable.CanTravelOn(improvement)) percentage += improvement.PercentageMovementCost;
            }

            // Improvements adjust the cost by percentage: a road at -50 halves it, giving cost ×
            // 0.5.
            return cost*(percentage/100);
        }

        // cost from start to this
        [Pure]
        double CalcGoal(Movable movable)
        {
            double cost = 0;
            if (Parent != null)
            {
                cost = Parent.Goal;
                bool row = Tile.RowAsInt == Parent.Tile.RowAsInt;
                bool column = Tile.Column == Parent.Tile.Column;

                // A step that keeps the same row or column costs one tile cost, and a diagonal
                // costs √2 times as much; a parent on the same tile adds nothing.
                if (row && !column || !row && column) // up/down, left/right
                {
                    cost += TileCost(movable);
                }
                else if (!row && !column) // diagonal
                {
                    cost += Sqrt2*TileCost(movable);
                }
            }
            return cost;
        }

        // cost from this to end
        [Pure]
        double CalcHeuristic(Tile end) { return Tile.Distance(end); }

        // fitness of a tile like defense strength or if it's next to an enemy
        [Pure]
        double TileFitness()
        {
            double total = 0;
            // Settlements and defence lower fitness, so such tiles are preferred in the search
            // even though Goal, the movement cost, is unaffected.
            if (Tile.HasSettlement()) total += -0.5;
            total += -(Tile.DefenceValue()/100.0);
            return total;
        }
    }
}
