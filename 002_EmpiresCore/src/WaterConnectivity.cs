namespace Empires.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;

    /// <summary>
    /// A connectivity between two tiles for Water units.
    /// </summary>
    public class WaterConnectivity : ExploreMap
    {
        /// <summary>
        /// The <see cref="Empire"/> calculating distances for.
        /// </summary>
        private readonly Empire empire;

        /// <summary>
        /// The borders allowed to go through, cached for speed by the <see cref="WaterConnectivity"/> algorithm.
        /// </summary>
        private readonly HashSet<Empire> bordersAllowedThrough;

        /// <summary>
        /// Initialises a new instance of the <see cref="WaterConnectivity" /> class.
        /// </summary>
        /// <param name="empire">The <see cref="Empire"/> discovering.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="empire" /> is null.</exception>
        public WaterConnectivity(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null, "empire != null");
            this.empire = empire;
            this.bordersAllowedThrough = new HashSet<Empire>(empire.FriendlyBordersAllowedThrough());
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
            // Only the target tile's type is checked, so a step from land onto a coastal tile is
            // allowed.
            return
                (tile.Landscape.IsWater || tile.Coast != null) &&
                (this.empire.CanSee(tile) || this.empire.HasDiscovered(tile)) &&
                this.bordersAllowedThrough.Contains(tile.Owner) &&
                !this.empire.IsEnemyOn(tile).GetValueOrDefault(false);
        }

        /// <summary>
        /// An exception is raised with the reason why an object is not allowed to enter a given <see cref="Tile" />.
        /// </summary>
        /// <param name="current">The tile we are coming from.</param>
        /// <param name="tile">The tile that was attempting to be reached.</param>
        [Pure]
        protected override void NotAllowedReason(Tile current, Tile tile)
        {
            var water = tile.Landscape.IsWater;
            var coast = tile.Coast != null;
            // Both false means the tile is refused as not water; TileNotCoast is never reached
            // here.
            if (!water && !coast)
            {
                if (!water)
                {
                    throw new TileNotWater(tile);
                }

                if (!coast)
                {
                    throw new TileNotCoast(tile);
                }
            }

            // Type is checked before visibility, so an unseen land tile reports TileNotWater.
            var visible = this.empire.CanSee(tile);
            var discovered = this.empire.HasDiscovered(tile);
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

            var enemyOn = !this.empire.IsEnemyOn(tile).GetValueOrDefault(false);
            if (!enemyOn)
            {
                throw new EnemyOnTile(tile, this.empire);
            }

            throw new EmpiresException("We thought you weren't allowed to move between " + current + " and " + tile + ", but aren't sure why.");
        }
    }
}
