using System;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Core
{
    /// <summary>
    /// Represents all the land which is connected to an existing freshwater source.
    /// </summary>
    public sealed class IrrigationConnectivity : ExploreMap
    {
        /// <summary>
        /// The <see cref="Empire"/>.
        /// </summary>
        private readonly Empire empire;

        /// <summary>
        /// Initializes a new instance of the <see cref="IrrigationConnectivity" /> class.
        /// </summary>
        /// <param name="empire">The empire.</param>
        /// <exception cref="ArgumentNullException"><paramref name="empire"/> is <c>null</c></exception>
        public IrrigationConnectivity(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null, "empire");

            this.empire = empire;
        }

        /// <summary>
        /// Determines whether start tile is connected to freshwater, given the empire's knowledge.
        /// </summary>
        /// <param name="start">The starting position.</param>
        /// <returns>
        ///   <c>true</c> if the start tile is connected to freshwater; otherwise, <c>false</c>.
        /// </returns>
        [Pure]
        public bool IsConnectedToFreshWater(Tile start)
        {
            Contract.Requires<ArgumentNullException>(start != null, "start");

            // Any stops at the first tile next to fresh water, so the search can end before all
            // reachable land is enumerated.
            return CanReachFromLazy(start)
                   .Any(tile => tile.IsNextToFreshWater);
        }

        /// <summary>
        /// Determines whether move is allowed.
        /// </summary>
        /// <param name="current">The current.</param>
        /// <param name="tile">The tile.</param>
        /// <returns>
        ///   <c>true</c> if move is allowed; otherwise, <c>false</c>.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="current"/> is <c>null</c>
        /// or
        /// <paramref name="tile"/> is <c>null</c>
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="current"/> is not an actual neighbour of <paramref name="tile"/>
        /// </exception>
        [Pure]
        protected override bool Allowed(Tile current, Tile tile)
        {
            // Irrigation spreads only onto visible tiles the empire owns that carry an
            // irrigation-spreading improvement and hold no enemy. An unknown enemy status (null)
            // counts as no enemy.
            return empire.CanSee(tile) &&
                   tile.Owner == empire &&
                   tile.HasIrrigationSpreadingImprovement() &&
                   !(empire.IsEnemyOn(tile) ?? false);
        }

        /// <summary>
        /// Throws <see cref="EmpiresException"/> with a reason why <see cref="Allowed"/> returned false.
        /// </summary>
        /// <param name="current">The current.</param>
        /// <param name="tile">The tile.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="current"/> is <c>null</c>
        /// or
        /// <paramref name="tile"/> is <c>null</c>
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="current"/> is not an actual neighbour of <paramref name="tile"/>
        /// </exception>
        [Pure]
        protected override void NotAllowedReason(Tile current, Tile tile)
        {
            // Checks run in the same order as Allowed, so the first failing condition is the one
            // reported.
            if (!empire.CanSee(tile))
                throw new TileNotVisible(tile);
            if (tile.Owner != empire)
                throw new NotAllowedOn(tile);
            if (!tile.HasIrrigationSpreadingImprovement())
                throw new NoTravelableImprovements(current, tile);
            if (empire.IsEnemyOn(tile) ?? false)
                throw new EnemyOnTile(tile, empire);

            // Reached only when every condition of Allowed holds, that is, when this is called for
            // a move that is in fact allowed.
            throw new EmpiresException(
                "We thought you weren't allowed to move between " + current + " and " + tile + ", but aren't sure why.");
        }
    }
}
