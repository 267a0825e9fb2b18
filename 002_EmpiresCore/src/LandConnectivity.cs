namespace Empires.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Linq;

    /// <summary>
    /// A connectivity between two tiles for Land units.
    /// </summary>
    public class LandConnectivity : ExploreMap
    {
        /// <summary>
        /// The empire calculating distances for.
        /// </summary>
        private readonly Empire empire;

        /// <summary>
        /// The borders allowed to go through, cached for speed by the <see cref="LandConnectivity"/> algorithm.
        /// </summary>
        private readonly HashSet<Empire> bordersAllowedThrough;

        /// <summary>
        /// A dictionary of tiles to if they have a travelable improvement.
        /// Used for caching as this property is global on <see cref="Improvement"/>.
        /// </summary>
        private readonly Dictionary<Tile, bool> tileHasTravelableImprovement;

        /// <summary>
        /// Initialises a new instance of the <see cref="LandConnectivity" /> class.
        /// </summary>
        /// <param name="empire">The empire discovering.</param>
        /// <exception cref="System.ArgumentNullException">If <paramref name="empire" /> is null.</exception>
        public LandConnectivity(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null, "empire != null");
            // Cache lives for this instance only, so improvements built afterwards are not seen by
            // it.
            this.tileHasTravelableImprovement = new Dictionary<Tile, bool>();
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
            // A land step needs a land-travelable improvement on the target or a river link
            // between the two tiles; the cheap cached check runs before the river lookup.
            return
                (this.empire.CanSee(tile) || this.empire.HasDiscovered(tile)) &&
                this.bordersAllowedThrough.Contains(tile.Owner) &&
                (this.TileHasTravelableImprovement(tile) || current.WorldMap.IsConnectedByRiver(current, tile)) &&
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

            var hasTravelableImprovement = this.TileHasTravelableImprovement(tile);
            var connectedByRiver = current.WorldMap.IsConnectedByRiver(current, tile);
            // When both are missing, the improvement reason is always the one reported.
            if (!hasTravelableImprovement && !connectedByRiver)
            {
                if (!hasTravelableImprovement)
                {
                    throw new NoTravelableImprovements(current, tile);
                }

                if (!connectedByRiver)
                {
                    throw new NotConnectedByRiver(current, tile);
                }
            }

            var enemyOn = !this.empire.IsEnemyOn(tile).GetValueOrDefault(false);
            if (!enemyOn)
            {
                throw new EnemyOnTile(tile, this.empire);
            }

            throw new EmpiresException("We thought you weren't allowed to move between " + current + " and " + tile + ", but aren't sure why.");
        }

        /// <summary>
        /// A function that determines if a <see cref="Tile"/> has an improvement
        ///   that allows land-units to travel.
        /// </summary>
        /// <param name="tile">The <see cref="Tile"/>.</param>
        /// <returns><c>true</c> if the <see cref="Tile"/> has an improvement that is travelable by land; otherwise, <c>false</c>.</returns>
        [Pure]
        private bool TileHasTravelableImprovement(Tile tile)
        {
            bool cache;
            if (!this.tileHasTravelableImprovement.TryGetValue(tile, out cache))
            {
                // Only improvements travelable by land count; a tile with none caches false.
                cache = tile.Improvements.Any(improvement => improvement.TravelableFor == Travelable.Land);
                this.tileHasTravelableImprovement.Add(tile, cache);
            }

            return cache;
        }
    }
}
