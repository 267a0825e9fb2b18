namespace Empires.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;

    /// <summary>
    /// Determine the land that can be reached by an <see cref="Empire"/>.
    /// </summary>
    public class ExploreLand : ExploreMap
    {
        /// <summary>
        /// The empire calculating distances for.
        /// </summary>
        private readonly Empire empire;

        /// <summary>
        /// The borders allowed to go through, cached for speed by the <see cref="ExploreLand"/> algorithm.
        /// </summary>
        private readonly HashSet<Empire> bordersAllowedThrough;

        /// <summary>
        /// Initialises a new instance of the <see cref="ExploreLand" /> class.
        /// </summary>
        /// <param name="empire">The empire discovering.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="empire" /> is null.</exception>
        public ExploreLand(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null, "empire != null");
            this.empire = empire;
            // Border permissions are snapshotted now; later changes to the empire's relations are
            // not seen by this instance.
            this.bordersAllowedThrough = new HashSet<Empire>(empire.AllBordersAllowedThrough());
        }
        
        /// <summary>
        /// If it is allowed to pass from one tile to another.
        /// </summary>
        /// <param name="current">The tile we are coming from.</param>
        /// <param name="tile">If we are allowed to reach this tile.</param>
        /// <returns><c>true</c> if the move is allowed, otherwise <c>false</c>.</returns>
        [Pure]
        protected override bool Allowed(Tile current, Tile tile)
        {
            // Only the target tile is tested, so any step between adjacent tiles depends just on
            // where it lands; an unknown enemy state counts as no enemy.
            return
                (this.empire.CanSee(tile) || this.empire.HasDiscovered(tile)) &&
                this.bordersAllowedThrough.Contains(tile.Owner) &&
                !this.empire.IsEnemyOn(tile).GetValueOrDefault(false);
        }

        /// <summary>
        /// An exception is raised with the reason why an object is not allowed to enter a given <see cref="Tile"/>.
        /// </summary>
        /// <param name="current">The tile we are coming from.</param>
        /// <param name="tile">The tile that was attempting to be reached.</param>
        [Pure]
        protected override void NotAllowedReason(Tile current, Tile tile)
        {
            var visible = this.empire.CanSee(tile);
            var discovered = this.empire.HasDiscovered(tile);
            // The inner checks mean an unseen, undiscovered tile always reports TileNotVisible
            // first.
            if (!visible && !discovered)
            {
                if (!visible)
                {
                    throw new TileNotVisible(tile);
                }

                if (!discovered)
                {
                    throw new TileNotDiscovered(tile, this.empire);
                }
            }

            var allowedOn = this.bordersAllowedThrough.Contains(tile.Owner);
            if (!allowedOn)
            {
                throw new NotAllowedOn(tile);
            }

            // The variable holds "no enemy", so the throw happens when an enemy is known present.
            var enemyOn = !this.empire.IsEnemyOn(tile).GetValueOrDefault(false);
            if (!enemyOn)
            {
                throw new EnemyOnTile(tile, this.empire);
            }

            // Reached only when Allowed and these checks disagree.
            throw new EmpiresException("We thought you weren't allowed to move between " + current + " and " + tile + ", but aren't sure why.");
        }
    }
}
