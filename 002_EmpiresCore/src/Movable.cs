using Empires.Core.Crypto;
using Empires.Utils.Collections;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Core
{
    /// <summary>
    /// An object that can move around the world.
    /// </summary>
    /// <see href="http://www.policyalmanac.org/games/aStarTutorial.htm"/>
    public abstract class Movable : IHashable
    {
        /// <summary>
        /// Get/set the current position of the <see cref="Movable"/>.
        /// </summary>
        /// <exception cref="ArgumentNullException">if the set value is <see langword="null"/>.</exception>
        /// <exception cref="InvalidDestination">if the set value is disallowed</exception>
        public Tile Location
        {
            [Pure]
            get { return location; }
            set
            {
                Contract.Requires<ArgumentNullException>(value != null);

                // Assigning a tile outside the owner's permitted borders throws even when the
                // terrain itself is allowed.
                if (!AllowedOn(value) || !AllowedThrough(value)) throw new InvalidDestination(value);
                location = value;
            }
        }
        Tile location; // the location

        /// <summary>
        /// The map this object exists on.
        /// </summary>
        [Pure]
        public WorldMap WorldMap { get { return location.WorldMap; } }

        /// <summary>
        /// The world in which this object's map exists.
        /// </summary>
        [Pure]
        public World World { get { return location.WorldMap.World; } }

        /// <summary>
        /// The owner of the movable.
        /// </summary>
        public abstract Empire Owner { [Pure] get; set; }

        /// <summary>
        /// Checks to see if the <see cref="Movable"/> is allowed on a certain tile.
        /// </summary>
        /// <param name="tile"></param>
        [Pure]
        public abstract bool AllowedOn(Tile tile);

        [Pure]
        public abstract OnLandform MoveOn { get; }

        [Pure]
        public abstract bool ShouldPayMovementCost(Relief relief);

        [Pure]
        public abstract bool ShouldPayMovementCost(Flora flora);

        [Pure]
        public abstract bool ShouldPayRiverMovementCost();

        [Pure]
        public abstract bool CanTravelOn(Improvement improvement);

        protected double maximumMovement, movementRemaining;

        [Pure]
        public double MaximumMovement { get { return maximumMovement; } }

        [Pure]
        public double MovementRemaining { get { return movementRemaining; } }

        protected Movable(Tile location)
        {
            Contract.Requires<ArgumentNullException>(location != null);
            this.location = location;
        }

        public void ResetMovement()
        {
            movementRemaining = maximumMovement;
        }

        /// <summary>
        /// Get a path from the starting tile to some other tile.
        /// </summary>
        /// <param name="start">The starting tile.</param>
        /// <param name="end">The ending tile.</param>
        /// <returns>An ordered list of tiles, non-null.</returns>
        /// <exception cref="EmpiresException">
        ///		if no path between the two tiles could be found.
        ///	</exception>
        [Pure]
        public List<PathMember> GetPath(Tile start, Tile end)
        {
            Contract.Requires<ArgumentNullException>(start != null);
            Contract.Requires<ArgumentNullException>(end != null);

            // Check for a valid destination, but not for a valid starting point.
            if (!AllowedOn(start)) throw new InvalidDestination(start);
            // Undiscovered destinations are accepted without checking terrain, so a unit can be
            // ordered into unknown ground.
            if (!AllowedOnTileOverride(end) && !AllowedOn(end)) throw new InvalidDestination(end);

            // The two lists used to find the path.
            var lists = new PathFindingLists(this, start, end);
            lists.Add(start);

            do
            {
                // A* loop: take the lowest-fitness open member, stop once it is the end tile,
                // otherwise open each unclosed neighbour that is reachable or still undiscovered.
                lists.MoveBestToClosed();

                if (!lists.AtEnd())
                {
                    foreach (var neighbour in lists.Current.Tile.SurroundingTiles1(false))
                    {
                        if (!lists.Closed.Contains(neighbour))
                        {
                            // An undiscovered neighbour skips both the terrain and border checks.
                            if (!AllowedOnTileOverride(neighbour) && (!AllowedOn(neighbour) || !AllowedThrough(neighbour))) continue;
                            lists.Add(neighbour);
                        }
                    }
                }
            } while (!lists.AtEnd() && !lists.IsOpenEmpty());

            // If we couldn't find a path, _and_ this isn't the end of pathfinding, throw.
            if (lists.IsOpenEmpty() && !lists.AtEnd())
                throw new EmpiresException("Cannot find a path between " + start.Name + " and " + end.Name + ".");

            var path = new List<PathMember>(); // Our return value.
            // The chain of parents runs from the end back to the start, so the list is reversed
            // before returning; the first member has Goal 0.
            for (var member = lists.Current; member != null; member = member.Parent)
                path.Add(member);
            path.Reverse();

            return path;
        }

        /// <summary>
        /// Checks if the <see cref="Movable"/> is allowed to pass through a certain tile in its movement, filtering with <see cref="Empire.AllBordersAllowedThrough"/>.
        /// </summary>
        /// <param name="tile"></param>
        [Pure]
        public bool AllowedThrough(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null);
            return Owner.AllBordersAllowedThrough().Contains(tile.Owner);
        }

        /// <summary>
        /// Check if the estimated given tile is allowable on its own, despite conditions to get there.
        /// </summary>
        /// <param name="tile">The tile to check on.</param>
        [Pure]
        bool AllowedOnTileOverride(Tile tile)
        {
            return !Owner.HasDiscovered(tile);
        }

        /// <summary>
        /// Check if the <see cref="Movable"/> can move its whole path to a destination tile.
        /// </summary>
        /// <param name="to">The destination tile.</param>
        /// <returns>If the movable can move to and through that tile.</returns>
        [Pure]
        public bool CanMove(Tile to)
        {
            Contract.Requires<ArgumentNullException>(to != null);

            bool b;
            try
            {
                // Any pathfinding failure, including an invalid destination, counts as unable to
                // move.
                b = movementRemaining >= GetPath(location, to).Last().Goal;
            }
            catch (EmpiresException) { b = false; }
            return b;
        }

        /// <summary>
        /// Check if the <see cref="Movable"/> can move to any tiles on the way to some destination tile.
        /// </summary>
        /// <param name="to">The destination tile.</param>
        /// <returns>The furthest reachable tile.</returns>
        [Pure]
        public Tile FirstCanMoveTo(Tile to)
        {
            Contract.Requires<ArgumentNullException>(to != null);

            var path = GetPath(location, to);
            return FirstCanMoveTo(path);
        }

        /// <summary>
        /// Check if the <see cref="Movable"/> can move to any tiles on the way to some destination tile.
        /// </summary>
        /// <param name="path">A precalculated path to a spot.</param>
        /// <returns>The furthest reachable tile.</returns>
        [Pure]
        public Tile FirstCanMoveTo(IReadOnlyList<PathMember> path)
        {
            Tile tile = null;
            foreach (var member in path)
            {
                // Goal is cumulative, so the first member costing more than the remaining points
                // ends the scan; null is returned only if even the start exceeds it.
                if (member.Goal > movementRemaining)
                    break;
                tile = member.Tile;
            }
            return tile;
        }

        /// <summary>
        /// Move the unit to a destination tile.
        /// </summary>
        /// <param name="to">The destination tile.</param>
        /// <returns>A return value from <see cref="DoMove"/>.</returns>
        /// <exception cref="EmpiresException">if moving the movable exceeds its moveable range.</exception> 
        public virtual bool Move(Tile to)
        {
            Contract.Requires<ArgumentNullException>(to != null);

            var path = GetPath(location, to);
            double price = path.Last().Goal;
            if (movementRemaining < price)
                throw new EmpiresException("Not enough movement remaining, requires " + price + " but only have " +
                                           movementRemaining + "/" + maximumMovement + " available.");

            return DoMove(path);
        }

        /// <summary>
        /// Move the <see cref="Movable"/> along a given path.
        /// </summary>
        /// <param name="tton">
        ///		The order of the path. 
        ///		Guaranteed to be ordered from the start tile to the finish tile.
        /// </param>
        /// <returns>
        ///		Whether or not the moving was done properly, and so whether or not it really did move.
        ///	</returns>
        internal abstract bool DoMove(IReadOnlyList<PathMember> tton);

        /// <summary>
        /// Subtract an amount from the <see cref="MovementRemaining"/>.
        /// </summary>
        /// <param name="amount">A positive number, the amount of movement points to use.</param>
        public void UseMovement(double amount)
        {
            // Zero or negative amounts are ignored, and the remainder never drops below 0.
            if (amount <= 0) return;
            movementRemaining -= amount;
            if (movementRemaining < 0) movementRemaining = 0;
        }

        public virtual void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);

            h.Update(Location.Index);
            h.Update(maximumMovement);
            h.Update(movementRemaining);
        }

        private sealed class PathFindingLists
        {
            public PathFindingLists(Movable movable, Tile start, Tile end)
            {
                this.movable = movable;
                this.end = end;
            }

            [Pure]
            public bool AtEnd() { return current.Tile == end; }

            public void Add(Tile tile)
            {
                var newmember = new PathMember(movable, tile, end, current);
                // An existing open member for the same tile is replaced only when the new one has
                // a lower fitness; otherwise the new one is dropped.
                open.RemoveWhere(member => member.Tile == newmember.Tile && newmember.Fitness < member.Fitness);
                if (open.None(member => member.Tile == newmember.Tile))
                    open.Add(newmember);
            }

            public void MoveBestToClosed()
            {
                // SortedSet orders by Fitness, then by tile, so the lowest fitness comes first.
                current = open.Min;
                closed.Add(current);
                closedTiles.Add(current.Tile);
                open.Remove(current);
            }

            [Pure]
            public PathMember Current { get { return current; } }

            [Pure]
            public bool IsOpenEmpty() { return open.Count == 0; }

            [Pure]
            public HashSet<Tile> Closed { get { return closedTiles; } }

            [Pure]
            public IEnumerable<Tile> Open { get { return open.Select(member => member.Tile); } }

            readonly Movable movable;
            readonly Tile end;
            PathMember current;
            readonly System.Collections.Generic.SortedSet<PathMember> open = new System.Collections.Generic.SortedSet<PathMember>();
            readonly System.Collections.Generic.HashSet<PathMember> closed = new HashSet<PathMember>();
            readonly System.Collections.Generic.HashSet<Tile> closedTiles = new HashSet<Tile>();
        }

    }
}
