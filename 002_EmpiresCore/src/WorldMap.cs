/*
 * Holds a rectangular grid of tiles and the rivers that run between neighbouring tiles. Tiles sit
 * in one row-major array addressed by 1-based row and column through Index. The three sealed
 * subclasses choose FlatAdjust or CircularAdjust per axis to decide how coordinates wrap. Rivers
 * are kept as a sorted set of RiverKey values, alongside a per-tile count that AddRiver,
 * RemoveRiver and Deserialize update together. Serialize, Deserialize and Hash each handle the
 * tiles first and the rivers after, and Deserialize needs a map already built with the same width,
 * height and type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Empires.Core.Crypto;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    public abstract class WorldMap : IEnumerable<Tile>, IDeserializable, ISerializable, IHashable
    {
        #region Constructor
        /// <summary>
        /// Builds every tile up front, so the array is full and its length stays width × height for
        /// the map's lifetime. A zero width or height gives an empty map.
        /// </summary>
        protected WorldMap(World world, int width, int height)
        {
            Contract.Requires<ArgumentOutOfRangeException>(width >= 0);
            Contract.Requires<ArgumentOutOfRangeException>(height >= 0);

            this.world = world;

            this.width = width;
            this.height = height;

            tiles = new Tile[width * height];

            // Every tile starts with the "Ocean" landscape until tiles are deserialized or
            // changed.
            var landscape = NamedResource<Landscape>.Obtain("Ocean");

            for (int row = 1; row <= height; ++row)
            {
                for (int column = 1; column <= width; ++column)
                {
                    // Rows and columns both run from 1, which is what Index expects.
                    int i = Index(row, column);
                    tiles[i] = new Tile(this, row, column, landscape);
                }
            }
        }
        #endregion

        #region Map Properties
        /// <summary>The type of this map.</summary>
        [Pure]
        public abstract MapType Type { get; }
        #endregion

        #region Adjustment
        /// <summary>Returns the new column value of this tile offset by the given amount and obeying
        /// any wrapping rules.</summary>
        [Pure]
        public abstract int ColumnAdjust(Tile tile, int offset);

        /// <summary>Returns the new row value of this tile offset by the given amount and obeying
        /// any wrapping rules.</summary>
        /// <remarks>The value is a row number rather than a row letter.</remarks>
        [Pure]
        public abstract int RowAdjust(Tile tile, int offset);
        #endregion

        #region Tile List Data
        [Pure]
        public IEnumerator<Tile> GetEnumerator()
        {
            // Enumerates tiles in array order, row by row, left to right within a row.
            return tiles.AsEnumerable().GetEnumerator();
        }

        [Pure]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return tiles.GetEnumerator();
        }

        /// <summary>
        /// Exposes the backing array through a read-only interface, and tiles are listed in Index
        /// order.
        /// </summary>
        [Pure]
        public IReadOnlyList<Tile> Tiles => tiles;
        #endregion

        #region Properties
        /// <summary>The masters world.</summary>
        [Pure]
        public World World => world;

        /// <summary>The width of this map.</summary>
        [Pure]
        public int Width => width;

        /// <summary>The height of this map.</summary>
        [Pure]
        public int Height => height;

        /// <summary>True when this map has vertical wrapping.</summary>
        [Pure]
        public bool VerticalWrap => (Type == MapType.Toroidal);

        /// <summary>True when this map has horizontal wrapping.</summary>
        [Pure]
        public bool HorizontalWrap => (Type == MapType.Cylindrical || Type == MapType.Toroidal);
        #endregion

        #region Tile Data
        /// <summary>Returns true when the given location string names a tile on this map.</summary>
        [Pure]
        public bool ValidLocation(string location)
        {
            Contract.Requires<ArgumentNullException>(location != null);

            // Strings shorter than two characters can't hold both a letter part and a number part,
            // so they are rejected without parsing.
            if (location.Length >= 2)
            {
                string column;
                int row;
                Tile.ExtractColumnAndRow(location, out column, out row);

                var c = Util.AlphaToInt(column);
                // Also rejects a string whose second character is '0', besides requiring a
                // non-empty letter part and positive numbers within the bounds tested here.
                return column.Any() && 0 < row && row <= Width && c <= Height && '0' != location[1];
            }

            return false;
        }

        /// <summary>Returns the tile at the given location string.</summary>
        [Pure]
        public Tile Get(string location)
        {
            Contract.Requires<ArgumentNullException>(location != null);

            string column;
            int row;
            Tile.ExtractColumnAndRow(location, out column, out row);

            // The letter part goes in as the first argument of Get(string, int), which turns it
            // into the first int coordinate with Util.AlphaToInt.
            return Get(column, row);
        }

        /// <summary>Returns the tile at the given row and column.</summary>
        [Pure]
        public Tile Get(string row, int column)
        {
            Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(row));

            return Get(Util.AlphaToInt(row), column);
        }

        /// <summary>Returns the tile at the given row and column.</summary>
        [Pure]
        public Tile Get(int row, int column)
        {
            // Out-of-range coordinates raise an EmpiresException here instead of reaching the
            // array. The unchecked path is UnsafeGet.
            if (row <= 0 || column <= 0 || row > Height || column > Width)
                throw new EmpiresException("Invalid coordinates: (" + row + "," + column + ").");

            return UnsafeGet(row, column);
        }

        /// <summary>
        /// Returns the tile at the given row and column.
        /// No bounds checking is performed.
        /// </summary>
        [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Tile UnsafeGet(int row, int column)
        {
            Contract.Requires<ArgumentOutOfRangeException>(row >= 1);
            Contract.Requires<ArgumentOutOfRangeException>(column >= 1);

            // Bounds here rest only on the contracts of Index, so a row or column past the map
            // edge reaches the array unchecked.
            int i = Index(row, column);
            return tiles[i];
        }
        #endregion

        #region Indexing
        [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Index(int row, int column)
        {
            Contract.Requires<ArgumentOutOfRangeException>(row >= 1);
            Contract.Requires<ArgumentOutOfRangeException>(row <= Height);
            Contract.Requires<ArgumentOutOfRangeException>(column >= 1);
            Contract.Requires<ArgumentOutOfRangeException>(column <= Width);

            // Example: on a map 10 wide, row 2 column 3 gives (2−1)·10 + 3−1 = 12.
            return (row - 1) * Width + column - 1;
        }
        #endregion

        #region Inherited Coordinate Adjustments
        /// <summary>
        /// Moves one coordinate without wrapping and returns 0 when the result leaves 1..maximum.
        /// Example: initial 1, offset −1 gives 0.
        /// </summary>
        [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static int FlatAdjust(int initial, int offset, int maximum)
        {
            Contract.Requires<ArgumentOutOfRangeException>(initial >= 1);
            Contract.Requires<ArgumentOutOfRangeException>(maximum >= 1);

            var result = initial + offset;
            return 0 < result && result <= maximum ? result : 0;
        }

        /// <summary>
        /// Moves one coordinate and wraps it back into 1..maximum. Examples with maximum 5: 5+1 = 6
        /// gives 1, 1−1 = 0 gives 5, and 1−3 = −2 gives 5 − 2 = 3.
        /// </summary>
        [Pure, MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static int CircularAdjust(int initial, int offset, int maximum)
        {
            Contract.Requires<ArgumentOutOfRangeException>(initial >= 1);
            Contract.Requires<ArgumentOutOfRangeException>(maximum >= 1);

            var result = initial + offset;

            // The three branches are needed because % in C# keeps the sign of a negative left
            // operand, so negative sums can't use the positive formula.
            if (result > 0)
                return (result - 1) % maximum + 1;
            else if (result == 0)
                return maximum;
            else
                return maximum - (-result) % maximum;
        }
        #endregion

        #region Rivers
        [Pure]
        public bool HasRiver(Tile a, Tile b)
        {
            Contract.Requires<ArgumentNullException>(a != null);
            Contract.Requires<ArgumentNullException>(b != null);

            // A tile paired with itself asks whether it touches any river, through the tile's own
            // check.
            if (a == b)
                return a.IsOnRiver();

            // Both checks come before RiverKey.Create, which throws for tiles that are not
            // neighbours. Any pair that fails here answers false instead.
            if( ! (ValidRiverLocation(a, b) && a.IsAdjacent(b)))
                return false;

            return rivers.Contains(RiverKey.Create(a, b));
        }
        /// <summary>
        /// Adds a river edge between two tiles and reports whether it was new. It throws for a tile
        /// paired with itself or for two water tiles, and Create also throws for tiles that are not
        /// neighbours.
        /// </summary>
        public bool AddRiver(Tile a, Tile b)
        {
            Contract.Requires<ArgumentNullException>(a != null);
            Contract.Requires<ArgumentNullException>(b != null);

            if (!ValidRiverLocation(a, b))
                throw new EmpiresException("Invalid river location between " + a.Name + " and " + b.Name + ".");

            var added = rivers.Add(RiverKey.Create(a, b));
            // SortedSet.Add returns false for a key already present, so a duplicate river changes
            // no counts and raises no event.
            if (added)
            {
                if (riverCount.ContainsKey(a))
                    riverCount[a] += 1;
                else
                    riverCount[a] = 1;

                if (riverCount.ContainsKey(b))
                    riverCount[b] += 1;
                else
                    riverCount[b] = 1;

                // Listeners receive both tiles under the names "Between1" and "Between2".
                Event.Manager.Handle("AddRiver", new Event.Arg("Between1", a), new Event.Arg("Between2", b));
            }

            return added;
        }
        public bool RemoveRiver(Tile a, Tile b)
        {
            Contract.Requires<ArgumentNullException>(a != null);
            Contract.Requires<ArgumentNullException>(b != null);

            // Matches the pair in either order, so callers need not know which tile is stored as
            // A.
            var removed = rivers.RemoveWhere(k => (k.A == a && k.B == b) || (k.A == b && k.B == a));
            if (removed > 0)
            {
                // Counts drop by one per end, and a tile whose count reaches zero is removed, so
                // RiverCount lists only tiles that still touch a river.
                riverCount[a] -= 1;
                riverCount[b] -= 1;
                if (riverCount[a] <= 0)
                    riverCount.Remove(a);
                if (riverCount[b] <= 0)
                    riverCount.Remove(b);

                Event.Manager.Handle("RemoveRiver", new Event.Arg("Between1", a), new Event.Arg("Between2", b));
            }

            return removed > 0;
        }

        /// <summary>
        /// True when a direct river lies between the tiles. For adjacent tiles it is also true
        /// when, for one of four offset pairs tried in turn, a has a river to its neighbour and b
        /// has a river to its own neighbour.
        /// </summary>
        [Pure]
        public bool IsConnectedByRiver(Tile a, Tile b)
        {
            Contract.Requires<ArgumentNullException>(a != null);
            Contract.Requires<ArgumentNullException>(b != null);

            if (HasRiver(a, b))
                return true;

            if (a.IsAdjacent(b))
            {
                var a00 = a.Adjust(-1, 0);
                // Adjust returns null off the map edge, so each offset pair is skipped when either
                // neighbour is missing.
                if (a00 != null)
                {
                    var b00 = b.Adjust(0, -1);
                    if (b00 != null)
                    {
                        if (HasRiver(a, a00) && HasRiver(b, b00))
                            return true;
                    }
                }

                var a02 = a.Adjust(1, 0);
                if (a02 != null)
                {
                    var b02 = b.Adjust(0, 1);
                    if (b02 != null)
                    {
                        if (HasRiver(a, a02) && HasRiver(b, b02))
                            return true;
                    }
                }

                var a20 = a.Adjust(0, -1);
                if (a20 != null)
                {
                    var b20 = b.Adjust(0, -1);
                    if (b20 != null)
                    {
                        if (HasRiver(a, a20) && HasRiver(b, b20))
                            return true;
                    }
                }

                var a22 = a.Adjust(0, 1);
                if (a22 != null)
                {
                    var b22 = b.Adjust(0, 1);
                    if (b22 != null)
                    {
                        if (HasRiver(a, a22) && HasRiver(b, b22))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A river edge needs two distinct tiles, and at least one of them must not be water.
        /// </summary>
        [Pure]
        private static bool ValidRiverLocation(Tile a, Tile b)
        {
            return a != b && !(a.Landscape.IsWater && b.Landscape.IsWater);
        }
        #endregion

        #region Updates
        /// <summary>
        /// Updates derivative map tile on all tiles.
        /// Should be called whenever the landscape of any tile changes or imported.
        /// </summary>
        public void UpdateAllTileValues()
        {
            // Runs UpdateValues on all tiles concurrently, in no fixed order.
            Parallel.ForEach(tiles, (tile) => tile.UpdateValues());
        }

        public void UpdateCoasts()
        {
            // Runs UpdateCoast on all tiles concurrently, in no fixed order.
            Parallel.ForEach(tiles, (tile) => tile.UpdateCoast());
        }
        #endregion

        #region Rivers, Roads, Etc
        /// <summary>Returns the rivers on this map.</summary>
        [Pure]
        public IEnumerable<RiverKey> Rivers => rivers;

        /// <summary>Returns how many rivers each location has.</summary>
        [Pure]
        public IReadOnlyDictionary<Tile, int> RiverCount => riverCount;
        #endregion

        #region Serialization
        /// <summary>
        /// Reads a document written by Serialize into this already-built map and replaces all tile
        /// data and rivers.
        /// </summary>
        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null);

            // Rivers are cleared before the size and type checks, so a document that fails those
            // checks leaves the map with no rivers.
            rivers.Clear();
            riverCount.Clear();

            // The tile array was sized by the constructor and can't change, so a document for a
            // different size or map type is refused.
            if (Width != (int)root["Width"])
                throw new EmpiresException(String.Format("Expected world map width to be {0} was {1}", Width, root["Width"]));

            if (Height != (int)root["Height"])
                throw new EmpiresException(String.Format("Expected world map height to be {0} was {1}", Height, root["Height"]));

            if (Type.ToString() != root["Type"].ToString())
                throw new EmpiresException(String.Format("Expected world map type to be {0} was {1}", Type, root["Type"]));

            // Each tile entry is found by its "Location" string, and the entries are deserialized
            // concurrently.
            var ts = (JArray)root["Tiles"];
            Parallel.ForEach(ts, (t) =>
            {
                var tile = Get((string)t["Location"]);
                tile.Deserialize(t);
            });

            // Rebuilds rivers and counts the way AddRiver does, but raises no events. A tile that
            // is the A end of several rivers lists their B ends in an array.
            foreach (var jrp in ((JObject)root["Rivers"]).Properties())
            foreach (var b in jrp.Value is JArray ? jrp.Value.Values<string>() : new[] { (string)jrp.Value })
            {
                var t1 = Get(jrp.Name);
                var t2 = Get(b);
                rivers.Add(RiverKey.Create(t1, t2));

                int count;
                if (!riverCount.TryGetValue(t1, out count))
                    count = 0;
                riverCount[t1] = count + 1;

                if (!riverCount.TryGetValue(t2, out count))
                    count = 0;
                riverCount[t2] = count + 1;
            }

            // Coasts are recomputed only after every tile has been loaded.
            UpdateCoasts();
        }

        /// <summary>
        /// Writes Width, Height, Type, every tile in array order, then the rivers. detailLevel is
        /// passed on only to the tiles.
        /// </summary>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);

            w.WriteStartObject();

            w.WritePropertyName("Width");
            w.WriteValue(this.width);

            w.WritePropertyName("Height");
            w.WriteValue(this.height);

            w.WritePropertyName("Type");
            w.WriteValue(Type.ToString());

            w.WritePropertyName("Tiles");
            w.WriteStartArray();
            foreach (var tile in this.tiles)
                tile.Serialize(w, detailLevel);
            w.WriteEndArray();

            w.WritePropertyName("Rivers");
            w.WriteStartObject();
            // Each A tile is written as a property whose value is B's name, or an array of B names
            // where the tile is the A end of several rivers, the shape Deserialize reads back.
            foreach (var group in rivers.GroupBy(key => key.A))
            {
                // Groups follow the SortedSet order, so each A tile shows up once with all of its
                // B ends.
                w.WritePropertyName(group.Key.Name);
                if (group.Count() == 1)
                    w.WriteValue(group.Single().B.Name);
                else
                    new JArray(group.Select(key => key.B.Name)).WriteTo(w);
            }
            w.WriteEndObject();

            w.WriteEndObject();
        }
        #endregion

        #region Hashable
        /// <summary>
        /// Feeds type, size, tiles and then each river's two indices into the hasher. Rivers come
        /// out of the SortedSet ordered by A then B index, so equal river sets hash in the same
        /// order.
        /// </summary>
        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);

            h.Update((int)Type);
            h.Update(width);
            h.Update(height);
            h.ParallelUpdate(tiles);

            foreach (var k in rivers)
                h.Update(k.A.Index, k.B.Index);
        }
        #endregion

        #region Contract Invariants
        /// <summary>
        /// Code Contracts invariants: counts are never negative, every array slot holds a tile
        /// owned by this map, and both ends of every river are tiles of this map.
        /// </summary>
        [ContractInvariantMethod]
        private void Invariant()
        {
            Contract.Invariant(Contract.ForAll(riverCount, pair => pair.Value >= 0));
            Contract.Invariant(Contract.ForAll(tiles, tile => tile != null));
            Contract.Invariant(Contract.ForAll(Tiles, tile => tile.WorldMap == this));
            Contract.Invariant(Contract.ForAll(rivers, rk => Contract.Exists(tiles, t => t == rk.A) && Contract.Exists(tiles, t => t == rk.B)));
            Contract.Invariant(Contract.ForAll(riverCount, pair => pair.Value >= 0));
            Contract.Invariant(Contract.ForAll(riverCount, pair => pair.Value >= 0));
        }
        #endregion

        #region Instance Data
        private readonly World world;
        private readonly Tile[] tiles;
        private readonly int width;
        private readonly int height;

        /// <summary>Where rivers cross tile edges.</summary>
        private readonly SortedSet<RiverKey> rivers = new SortedSet<RiverKey>();
        #endregion

        #region Cached count of attached feature
        /// <summary>How many rivers touch each given location.</summary>
        readonly private Dictionary<Tile, int> riverCount = new Dictionary<Tile, int>();
        #endregion
    }

    /// <summary>
    /// Neither axis wraps, and a step off any edge gives 0.
    /// </summary>
    public sealed class FlatWorldMap : WorldMap
    {
        public FlatWorldMap(World world, int width, int height) : base(world, width, height)
        {
        }

        [Pure]
        public override MapType Type => MapType.Flat;

        [Pure]
        public override int ColumnAdjust(Tile tile, int offset)
        {
            return FlatAdjust(tile.Column, offset, this.Width);
        }

        [Pure]
        public override int RowAdjust(Tile tile, int offset)
        {
            return FlatAdjust(tile.RowAsInt, offset, this.Height);
        }
    }

    /// <summary>
    /// Columns wrap around while rows stop at the top and bottom edges, matching HorizontalWrap
    /// being true and VerticalWrap false.
    /// </summary>
    public sealed class CylindricalWorldMap : WorldMap
    {
        public CylindricalWorldMap(World world, int width, int height) : base(world, width, height)
        {
        }

        [Pure]
        public override MapType Type => MapType.Cylindrical;

        [Pure]
        public override int ColumnAdjust(Tile tile, int offset)
        {
            return CircularAdjust(tile.Column, offset, this.Width);
        }

        [Pure]
        public override int RowAdjust(Tile tile, int offset)
        {
            return FlatAdjust(tile.RowAsInt, offset, this.Height);
        }
    }

    /// <summary>
    /// Both rows and columns wrap, so every step stays on the map and both wrap properties are
    /// true.
    /// </summary>
    public sealed class ToroidalWorldMap : WorldMap
    {
        public ToroidalWorldMap(World world, int width, int height) : base(world, width, height)
        {
        }

        [Pure]
        public override MapType Type => MapType.Toroidal;

        [Pure]
        public override int ColumnAdjust(Tile tile, int offset)
        {
            return CircularAdjust(tile.Column, offset, this.Width);
        }

        [Pure]
        public override int RowAdjust(Tile tile, int offset)
        {
            return CircularAdjust(tile.RowAsInt, offset, this.Height);
        }
    }
}
