/*
 * Identifies one river edge as an ordered pair of neighbouring tiles on the same map. Create
 * accepts the two tiles in either order and rejects pairs that are not direct neighbours. It then
 * decides which tile becomes A, so both orders of a pair give equal keys. Keys sort by A's Index
 * and then by B's Index, which is the order a SortedSet of keys keeps.
 */
using System;
using System.Diagnostics.Contracts;

namespace Empires.Core
{
    /// <summary>
    /// Identifies a specific location for a river.
    /// </summary>
    public struct RiverKey : IComparable<RiverKey>, IEquatable<RiverKey>
    {
        #region Factory
        /// <summary>
        /// Generates a RiverKey respecting the row and column order of the tiles, if needed.
        /// </summary>
        [Pure]
        public static RiverKey Create(Tile a, Tile b)
        {
            Contract.Requires<ArgumentNullException>(a != null);
            Contract.Requires<ArgumentNullException>(b != null);
            Contract.Requires<EmpiresException>(a.WorldMap == b.WorldMap, "world map equality");

            // Only tiles reached from a by Adjust with one zero offset and the other ±1 qualify.
            // Diagonal or more distant tiles fall through to the exception.
            if (b == a.Adjust(0, -1) || b == a.Adjust(0, 1))
            {
                // Swapping the arguments lets callers pass the tiles in either order, while the
                // key still stores them in one fixed order.
                return Tile.ColumnComp(a, b) ? new RiverKey(a, b) : new RiverKey(b, a);
            }
            else if (b == a.Adjust(-1, 0) || b == a.Adjust(1, 0))
            {
                // Uses the same rule as the branch above, but orders the tiles with RowComp for
                // the other axis.
                return Tile.RowComp(a, b) ? new RiverKey(a, b) : new RiverKey(b, a);
            }
            else
            {
                throw new EmpiresException("Invalid river position between " + a.Name + " and " + b.Name + ".");
            }
        }
        #endregion

        #region Construction
        /// <summary>
        /// Generates a RiverKey.
        /// In general, Create should be preferred.
        /// </summary>
        public RiverKey(Tile a, Tile b)
        {
            Contract.Requires<ArgumentNullException>(a != null);
            Contract.Requires<ArgumentNullException>(b != null);
            // A's Index must be below B's, so one pair of tiles can't be stored as two different
            // keys.
            Contract.Requires<EmpiresException>(a.Index < b.Index, "index");
            Contract.Requires<EmpiresException>(a.WorldMap == b.WorldMap, "world map equality");

            this.a = a;
            this.b = b;
        }
        #endregion

        #region Properties
        public Tile A { get { return a; } }
        public Tile B { get { return b; } }
        #endregion

        #region Equality
        /// <summary>
        /// Example: keys with indices (3,4) and (3,7) tie on A, so the result comes from comparing
        /// 4 with 7 and is negative.
        /// </summary>
        [Pure]
        public int CompareTo(RiverKey other)
        {
            var a1 = this.A.Index;
            var b1 = this.B.Index;
            var a2 = other.A.Index;
            var b2 = other.B.Index;
            var result = a1.CompareTo(a2);
            return result != 0 ? result : b1.CompareTo(b2);
        }

        /// <summary>
        /// Combines both tiles' hash codes with XOR.
        /// </summary>
        [Pure]
        public override int GetHashCode()
        {
            return a.GetHashCode() ^ b.GetHashCode();
        }

        [Pure]
        public override bool Equals(object obj)
        {
            return obj is RiverKey && Equals((RiverKey)obj);
        }

        [Pure]
        public bool Equals(RiverKey other)
        {
            // Compares the two ends position by position, so it relies on the key's fixed order
            // rather than trying both pairings.
            return a == other.a && b == other.b;
        }

        [Pure]
        public static bool operator ==(RiverKey key1, RiverKey key2)
        {
            return key1.Equals(key2);
        }

        [Pure]
        public static bool operator !=(RiverKey key1, RiverKey key2)
        {
            return !key1.Equals(key2);
        }
        #endregion

        #region Instance Data
        /// <summary>
        /// Both fields are null in a default-constructed struct, so A and B return null for such a
        /// key.
        /// </summary>
        readonly private Tile a;
        readonly private Tile b;
        #endregion
    }
}
