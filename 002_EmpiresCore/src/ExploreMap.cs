namespace Empires.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Linq;

    /// <summary>
    /// A base class for exploring the map.
    /// </summary>
    public abstract class ExploreMap
    {
        /// <summary>
        /// If it is allowed to pass from one tile to another.
        /// </summary>
        /// <param name="current">The tile we are coming from.</param>
        /// <param name="tile">If we are allowed to reach this tile.</param>
        /// <returns><c>true</c> if the move is allowed, otherwise <c>false</c>.</returns>
        [Pure]
        protected abstract bool Allowed(Tile current, Tile tile);

        /// <summary>
        /// An exception is raised with the reason why an object is not allowed to enter a given <see cref="Tile"/>.
        /// </summary>
        /// <param name="current">The tile we are coming from.</param>
        /// <param name="tile">The tile that was attempting to be reached.</param>
        [Pure]
        protected abstract void NotAllowedReason(Tile current, Tile tile);

        /// <summary>
        /// Calculates all tiles that can ever be reached by this object.
        /// Note that this is an impure function, because at the start we call <see cref="NotAllowedReason" /> with the start tile.
        /// </summary>
        /// <param name="start">The tile starting from.</param>
        /// <returns>The tiles that can ever be reached.</returns>
        /// <exception cref="System.ArgumentNullException">If <paramref name="start"/> is null.</exception>
        [Pure]
        public IEnumerable<Tile> CanReachFromLazy(Tile start)
        {
            Contract.Requires<ArgumentNullException>(start != null, "start != null");
            // An illegal start throws before any search is done rather than yielding nothing.
            if (!this.Allowed(start, start))
            {
                this.NotAllowedReason(start, start);
            }

            var frontier = new HashSet<Tile>();
            var reached = new HashSet<Tile>();
            frontier.Add(start);

            while (frontier.Count > 0)
            {
                // Visit order depends on hash-set order, not distance from start, so the output is
                // unordered.
                var current = frontier.First();
                frontier.Remove(current);
                reached.Add(current);

                foreach (var sur in current.SurroundingTiles1(false))
                {
                    // Checking both sets keeps each tile enqueued at most once, so the search ends
                    // on a finite map.
                    if (!reached.Contains(sur) && !frontier.Contains(sur) && this.Allowed(current, sur))
                    {
                        frontier.Add(sur);
                    }
                }

                // The tile is yielded after its neighbours are queued; because this is an
                // iterator, nothing, not even the start check, runs until the sequence is first
                // enumerated.
                yield return current;
            }
        }
        
        /// <summary>
        /// Calculates all tiles that can ever be reached by this object.
        /// Note that this is an impure function, because at the start we call <see cref="NotAllowedReason" /> with the start tile.
        /// </summary>
        /// <param name="start">The tile starting from.</param>
        /// <returns>The tiles that can ever be reached.</returns>
        /// <exception cref="System.ArgumentNullException">If <paramref name="start"/> is null.</exception>
        [Pure]
        public ISet<Tile> CanReachFrom(Tile start)
        {
            Contract.Requires<ArgumentNullException>(start != null, "start != null");
            // Unlike the lazy version, the start check runs immediately at the call.
            if (!this.Allowed(start, start))
            {
                this.NotAllowedReason(start, start);
            }

            var frontier = new HashSet<Tile>();
            var reached = new HashSet<Tile>();
            frontier.Add(start);

            while (frontier.Count > 0)
            {
                var current = frontier.First();
                frontier.Remove(current);
                reached.Add(current);

                foreach (var sur in current.SurroundingTiles1(false))
                {
                    if (!reached.Contains(sur) && !frontier.Contains(sur) && this.Allowed(current, sur))
                    {
                        frontier.Add(sur);
                    }
                }
            }

            // Always contains the start tile, since a refused start has already thrown.
            return reached;
        }
    }
}
