using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace Empires.Core
{
    /// <summary>
    /// Represents all the land which is connected to an existing settlement.
    /// </summary>
    public class LandSettlementConnectivity : LandConnectivity
    {
        /// <summary>
        /// All <see cref="Tile">Tiles</see> connected to a settlement.
        /// </summary>
        private readonly HashSet<Tile> connected;

        /// <summary>
        /// Initializes a new instance of the <see cref="LandSettlementConnectivity"/> class.
        /// </summary>
        /// <param name="empire">The empire.</param>
        /// <exception cref="ArgumentNullException"><paramref name="empire"/> is <c>null</c></exception>
        public LandSettlementConnectivity(Empire empire)
            : base(empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null, "empire");

            connected = new HashSet<Tile>();
            foreach (Settlement settlement in empire.OwnedSettlements)
            {
                // A settlement already inside a region reached from an earlier one is skipped, so
                // shared land is not searched again.
                if (!connected.Contains(settlement.Location))
                {
                    try
                    {
                        connected.UnionWith(CanReachFrom(settlement.Location));
                    }
                    catch (EmpiresException ex)
                    {
                        // A settlement whose search fails for one of these movement reasons adds
                        // no land; any other EmpiresException is rethrown.
                        if (!(ex is TileNotVisible ||
                              ex is TileNotDiscovered ||
                              ex is EnemyOnTile ||
                              ex is NotAllowedOn ||
                              ex is NoTravelableImprovements ||
                              ex is NotConnectedByRiver))
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether [is tile connected] [the specified tile].
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <returns>
        ///   <c>true</c> if [is tile connected] [the specified tile]; otherwise, <c>false</c>.
        /// </returns>
        [Pure]
        public bool IsConnected(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            return connected.Contains(tile);
        }
    }
}
