namespace Empires.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using Crypto;
    using Event;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Serialization;

    /// <summary>
    /// Represents a tile on the world map
    /// </summary>
    public sealed class Tile : IDeserializable, ISerializable, IHashable
    {
        private readonly string name;
        private readonly int rowAsInt;
        private readonly int column;
        private readonly int index;

        internal Landscape landscape = null;
        internal Relief relief = null;
        internal Coast coast = null;
        internal Flora flora = null;
        internal Resource resource = null;
        private Empire empire = null;
        private readonly WorldMap map;

        private TileValues values = null;

        private readonly ImprovementQueue improvementQueue;
        private Settlement workedBy = null;

        /// <summary>
        /// Splits a location string into a row and a column
        /// </summary>
        [Pure]
        public static void ExtractColumnAndRow(string location, out string row, out int column)
        {
            Contract.Requires<ArgumentNullException>(location != null);

            row = string.Empty;
            column = 0;

            int state = 0;

            // Row letters are upper-cased as they are read, so "b12" parses the same as "B12".
            // Letters are only accepted while no digit has been seen yet.
            foreach (char c in location)
            {
                if (state == 0 && char.IsLetter(c))
                {
                    row = row + char.ToUpper(c);
                }
                else if (state == 0 && char.IsNumber(c) && c != '0' && row.Length > 0)
                {
                    state = 1;
                    column = column * 10;
                    column = column + (c - '0');
                }
                else if (state == 1 && char.IsNumber(c))
                {
                    column = column * 10;
                    column = column + (c - '0');
                }
                else
                {
                    row = string.Empty;
                    column = 0;
                    throw new EmpiresException("Invalid location (" + location + ")");
                }
            }

            // State 0 at the end means the input was empty or had no digits ("" or "AB"). Both are
            // rejected.
            if (state != 1)
            {
                row = string.Empty;
                column = 0;
                throw new EmpiresException("Invalid location (" + location + ")");
            }
            else if (column == 0)
            {
                row = string.Empty;
                column = 0;
                throw new EmpiresException("Invalid location (" + location + ")");
            }
        }

        /// <summary>
        /// Splits a TileRef string into a world, row and a column
        /// </summary>
        [Pure]
        public static void ExtractWorldColumnAndRow(string location, out string world, out string row, out int column)
        {
            Contract.Requires<ArgumentNullException>(location != null);

            world = string.Empty;
            row = string.Empty;
            column = 0;

            // The world name is everything before the first ':'. The rest is parsed like
            // ExtractColumnAndRow, with states shifted by one. For example "Terra:c7" gives world
            // "Terra", row "C" and column 7.
            int state = 0;

            foreach (char c in location)
            {
                if (state == 0)
                {
                    // Any character except ':' goes into the world name, including an empty run.
                    // So ":A1" yields an empty world without an error.
                    if (c != ':')
                    {
                        world = world + c;
                    }
                    else
                    {
                        state = 1;
                    }
                }
                else if (state == 1 && char.IsLetter(c))
                {
                    row = row + char.ToUpper(c);
                }
                else if (state == 1 && char.IsNumber(c) && c != '0' && row.Length > 0)
                {
                    state = 2;
                    column = column * 10;
                    column = column + (c - '0');
                }
                else if (state == 2 && char.IsNumber(c))
                {
                    column = column * 10;
                    column = column + (c - '0');
                }
                else
                {
                    world = string.Empty;
                    row = string.Empty;
                    column = 0;
                    // The message is built after the outputs are cleared, so it always reports an
                    // empty world, empty row and column 0, not the values parsed so far. Only the
                    // state is informative.
                    throw new EmpiresException("Invalid location ("
                        + location
                        + ") - problem during parsing (state:"
                        + state
                        + ",world:"
                        + world
                        + ",row:" + row
                        + ",col:" + column
                        + ")");
                }
            }

            // The input must reach state 2, so it needs a ':' followed by letters and a number.
            // Missing any of these throws here.
            if (state != 2)
            {
                world = string.Empty;
                row = string.Empty;
                column = 0;
                throw new EmpiresException("Invalid location (" + location + ") - not in correct state at end");
            }
        }

        /// <summary>
        /// Compares the row of two tiles
        /// </summary>
        [Pure]
        public static bool RowComp(Tile left, Tile right)
        {
            Contract.Requires<ArgumentNullException>(left != null);
            Contract.Requires<ArgumentNullException>(right != null);

            // This is a strict less-than ordering, false for equal rows, so it can be used as a
            // "less" predicate when sorting.
            return left.RowAsInt < right.RowAsInt;
        }

        /// <summary>
        /// Compares the column of two tiles
        /// </summary>
        [Pure]
        public static bool ColumnComp(Tile left, Tile right)
        {
            Contract.Requires<ArgumentNullException>(left != null);
            Contract.Requires<ArgumentNullException>(right != null);

            return left.Column < right.Column;
        }

        /// <summary>
        /// Gets the integer index of the tiles location
        /// </summary>
        [Pure]
        public int Index
        {
            get
            {
                return this.index;
            }
        }

        /// <summary>
        /// Gets the name (row and column) of the tile
        /// </summary>
        [Pure]
        public override string ToString()
        {
            return this.name;
        }

        /// <summary>
        /// Converts a tile to its name
        /// </summary>
        [Pure]
        public static implicit operator string(Tile tile)
        {
            return tile.Name;
        }

        /// <summary>
        /// Creates a new instance of the class <see cref="Tile"/>.
        /// </summary>
        public Tile(WorldMap worldMap, int row, int column, Landscape defaultLandscape)
        {
            Contract.Requires<ArgumentNullException>(worldMap != null);
            Contract.Requires<ArgumentOutOfRangeException>(row >= 1);
            Contract.Requires<ArgumentOutOfRangeException>(column >= 1);
            Contract.Requires<ArgumentNullException>(defaultLandscape != null);

            // The row and column must be set before name and index are computed, since both read
            // them. improvementQueue receives this tile before the coordinates exist, so the
            // queue's constructor must not read them.
            this.map = worldMap;
            this.improvementQueue = new ImprovementQueue(this);
            this.column = column;
            this.rowAsInt = row;
            // Row is letters and Column is a number, so the name is a form like "C7" that
            // ExtractColumnAndRow can parse back.
            this.name = this.Row + this.Column;
            this.index = this.map.Index(this.RowAsInt, this.Column);
            this.landscape = defaultLandscape;
        }

        /// <summary>
        /// Gets the name (row and column) of the tile
        /// </summary>
        [Pure]
        public string Name => this.name;

        /// <summary>
        /// Gets the name (world, row and column) of the tile
        /// </summary>
        [Pure]
        public string CompleteName => this.World.Name + ':' + this.name;

        /// <summary>
        /// Gets the row of the tile as a string
        /// </summary>
        [Pure]
        public string Row => Util.IntToAlpha(this.RowAsInt);

        /// <summary>
        /// Gets the row of the tile as an integer
        /// </summary>
        [Pure]
        public int RowAsInt => this.rowAsInt;

        /// <summary>
        /// Gets the column of the tile
        /// </summary>
        [Pure]
        public int Column => this.column;

        /// <summary>
        /// Gets or sets the landscape on this tile
        /// </summary>
        public Landscape Landscape
        {
            [Pure]
            get
            {
                return this.landscape;
            }

            set
            {
                // Landscape is the only layer that may never be null. UpdateCoast, UpdateValues
                // and Hash dereference it without checking.
                if (value == null)
                {
                    throw new EmpiresException("Cannot have no landscape.");
                }

                // The event fires only on a real change. Setting the same instance again raises no
                // "ChangeTileLandscape". The comparison is by reference unless Landscape overloads
                // !=.
                if (value != this.landscape)
                {
                    Landscape old = this.landscape;
                    this.landscape = value;
                    // The field is updated before Manager.Handle runs, so handlers that read
                    // tile.Landscape already see the new value. "Old" carries the previous one.
                    Manager.Handle(
                        "ChangeTileLandscape", 
                        new Arg("Old", old), 
                        new Arg("New", this.landscape), 
                        new Arg("Tile", this));
                }
            }
        }

        /// <summary>
        /// Gets or sets the relief on this tile
        /// </summary>
        public Relief Relief
        {
            [Pure]
            get
            {
                return this.relief;
            }

            set
            {
                // Unlike Landscape, null is allowed here and clears the relief. The change event
                // still fires, with New set to null.
                if (value != this.relief)
                {
                    Relief old = this.relief;
                    this.relief = value;
                    Manager.Handle(
                        "ChangeTileRelief", 
                        new Arg("Old", old), 
                        new Arg("New", this.relief), 
                        new Arg("Tile", this));
                }
            }
        }

        /// <summary>
        /// Gets the coast on this tile
        /// </summary>
        public Coast Coast
        {
            [Pure]
            get
            {
                return this.coast;
            }
        }

        /// <summary>
        /// Gets or sets the flora on this tile
        /// </summary>
        public Flora Flora
        {
            [Pure]
            get
            {
                return this.flora;
            }

            set
            {
                if (value != this.flora)
                {
                    Flora old = this.flora;
                    this.flora = value;
                    Manager.Handle(
                        "ChangeTileFlora", 
                        new Arg("Old", old), 
                        new Arg("New", this.flora), 
                        new Arg("Tile", this));
                }
            }
        }

        /// <summary>
        /// Gets or sets the resoure on this tile
        /// </summary>
        public Resource Resource
        {
            [Pure]
            get
            {
                return this.resource;
            }

            set
            {
                if (value != this.resource)
                {
                    Resource old = this.resource;
                    this.resource = value;
                    Manager.Handle(
                        "ChangeTileResource", 
                        new Arg("Old", old), 
                        new Arg("New", this.resource), 
                        new Arg("Tile", this));
                }
            }
        }

        /// <summary>
        /// Gets or sets the owner of this tile
        /// </summary>
        public Empire Owner
        {
            [Pure]
            get
            {
                return this.empire;
            }

            set
            {
                // A null value removes ownership. Because ownership feeds into IsIrrigated and
                // UpdateValues, those need to be recomputed by whoever handles "ChangeTileOwner".
                if (this.empire != value)
                {
                    Empire old = this.empire;
                    this.empire = value;
                    Manager.Handle(
                        "ChangeTileOwner", 
                        new Arg("Old", old), 
                        new Arg("New", this.empire), 
                        new Arg("Tile", this));
                }
            }
        }

        /// <summary>
        /// Gets the worldmap this tile belongs to
        /// </summary>
        [Pure]
        public WorldMap WorldMap
        {
            get
            {
                return this.map;
            }
        }

        /// <summary>
        /// Gets the world this tile belongs to
        /// </summary>
        [Pure]
        public World World
        {
            get
            {
                return this.map.World;
            }
        }

        /// <summary>
        /// Gets the values of this tile
        /// </summary>
        [Pure]
        public TileValues Values
        {
            get
            {
                return this.values;
            }
        }

        /// <summary>
        /// Gets the units on this tile
        /// </summary>
        [Pure]
        public IEnumerable<Unit> UnitsOn
        {
            get
            {
                // This scans every unit in the world on each call and compares Location by
                // reference. It is O(units) per access, so cache the result inside loops.
                return this.World.Units.Where(unit => unit.Location == this);
            }
        }

        /// <summary>
        /// Returns the tile a given offset away from this one.
        /// </summary>
        /// <param name="row">Rows to offset from the current tile.</param>
        /// <param name="column">Columns to offset from the current tile.</param>
        /// <returns>Tile at the given offset, or null if it doesn't exist.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Pure]
        public Tile Adjust(int row, int column)
        {
            // An offset of 0 skips the map's adjust call entirely. A non-zero offset is mapped by
            // WorldMap, which returns 0 when the result falls off the map.
            int adjustedRow = row == 0 ? this.rowAsInt : this.map.RowAdjust(this, row);
            int adjustedColumn = column == 0 ? this.column : this.map.ColumnAdjust(this, column);

            // A 0 from either axis means off-map and gives null. Otherwise UnsafeGet is used
            // because both coordinates have already been validated through the map.
            return adjustedRow == 0 || adjustedColumn == 0 ? null : this.map.UnsafeGet(adjustedRow, adjustedColumn);
        }

        /// <summary>
        /// Returns the number of rows plus the number of columns between this tile and another one.
        /// </summary>
        /// <param name="other">The other tile.</param>
        [Pure]
        public int Distance(Tile other)
        {
            Contract.Requires<ArgumentNullException>(other != null, "other");

            // This is the Manhattan distance on raw coordinates and ignores any wrapping that
            // RowAdjust or ColumnAdjust may apply. For example, A1 to C4 gives 2 + 3 = 5.
            return Math.Abs(this.RowAsInt - other.RowAsInt) + Math.Abs(this.Column - other.Column);
        }

        /// <summary>
        /// Gets all Adjacent tiles on this map
        /// </summary>
        [Pure]
        public IEnumerable<Tile> AdjacentTiles
        {
            get
            {
                // The array can contain nulls for edges that fall off the map. Unlike
                // SurroundingTiles, the nulls are not filtered out.
                return new[] { this.Adjust(0, -1), this.Adjust(-1, 0), this.Adjust(1, 0), this.Adjust(0, 1) };
            }
        }

        /// <summary>
        /// Gets all diagonal adjacent tiles on this map
        /// </summary>
        [Pure]
        public IEnumerable<Tile> DiagonalAdjacentTiles
        {
            get
            {
                return new[]
                        {
                            this.Adjust(-1, -1),
                            this.Adjust(1, -1),
                            this.Adjust(-1, 1),
                            this.Adjust(1, 1)
                        };
            }
        }

        /// <summary>
        /// Determines whether another tile is directly adjacent to this one.
        /// </summary>
        [Pure]
        public bool IsAdjacent(Tile other)
        {
            // Comparison is by reference against tiles from the map. A null other returns true on
            // an edge where an Adjust result is null.
            if (other == this.Adjust(0, -1))
            {
                return true;
            }

            if (other == this.Adjust(-1, 0))
            {
                return true;
            }

            if (other == this.Adjust(1, 0))
            {
                return true;
            }

            if (other == this.Adjust(0, 1))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Id est, row +1 or -1 AND column +1 or -1. NOT Adjacent tiles and the current tile.
        /// </summary>
        [Pure]
        public bool IsDiagonalAdjacent(Tile other)
        {
            // This has the same null caveat as IsAdjacent: passing null returns true when this
            // tile sits on a map edge.
            if (other == this.Adjust(-1, -1))
            {
                return true;
            }

            if (other == this.Adjust(1, -1))
            {
                return true;
            }

            if (other == this.Adjust(-1, 1))
            {
                return true;
            }

            if (other == this.Adjust(1, 1))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns all the surrounding tiles at the given distance. Distance of 1 means adjacent
        /// </summary>
        [Pure]
        public IEnumerable<Tile> SurroundingTiles(int distance, bool includeInitial = false)
        {
            Contract.Requires<ArgumentOutOfRangeException>(distance >= 0);

            // Normally I hate it when people write things in whitespace, but in this case I do so for reasons of elegance
            for (int j = -distance; j <= distance; j++)
                {
                for (int k = -distance; k <= distance; k++)
                    {
                    if (k != 0 || j != 0)
                        {
                        // Note the argument order. k is passed as the row offset and j as the
                        // column offset, so iteration is column-major. Tiles off the map are
                        // silently skipped.
                        Tile next = this.Adjust(k, j);
                        if (next != null)
                            {
                            yield return next;
                            }

                        // Every non-centre cell exits the iteration here. Only the centre cell (0,
                        // 0) reaches the includeInitial check.
                        continue;
                        }

                    if (includeInitial)
                        {
                        yield return this;
                        }
                    }
                }
        }

        /// <summary>
        /// Calls the given function for each of the surrounding tiles at the given distance. Distance of 1 means adjacent
        /// </summary>
        public void ForEachSurroundingTiles(Action<Tile> fn, int distance, bool includeInitial = false)
        {
            Contract.Requires<ArgumentOutOfRangeException>(distance >= 0);
            Contract.Requires<ArgumentNullException>(fn != null);

            // Normally I hate it when people write things in whitespace, but in this case I do so for reasons of elegance
            for (int j = -distance; j <= distance; j++)
                {
                for (int k = -distance; k <= distance; k++)
                    {
                    if (k != 0 || j != 0)
                        {
                        // This mirrors SurroundingTiles without the iterator allocation. Keep the
                        // two in step if the traversal changes.
                        Tile next = this.Adjust(k, j);
                        if (next != null)
                            {
                            fn(next);
                            }

                        continue;
                        }

                    if (includeInitial)
                        {
                        fn(this);
                        }
                    }
                }
        }

        /// <summary>
        /// Returns all the surrounding tiles
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        // ReSharper disable once InconsistentNaming
        [Pure]
        public IEnumerable<Tile> SurroundingTiles1(bool includeInitial = false)
        {
            // This is hand-unrolled radius 1, in the same column-major order as
            // SurroundingTiles(1). The centre is yielded between (-1,0) and (1,0) so both paths
            // give the same sequence.
            Tile tile = this.Adjust(-1, -1);

            if (tile != null)
            {
                yield return tile;
            }

            tile = this.Adjust(0, -1);

            if (tile != null)
            {
                yield return tile;
            }

            tile = this.Adjust(1, -1);

            if (tile != null)
            {
                yield return tile;
            }

            tile = this.Adjust(-1, 0);

            if (tile != null)
            {
                yield return tile;
            }

            if (includeInitial)
            {
                yield return this;
            }

            tile = this.Adjust(1, 0);

            if (tile != null)
            {
                yield return tile;
            }

            tile = this.Adjust(-1, 1);

            if (tile != null)
            {
                yield return tile;
            }

            tile = this.Adjust(0, 1);

            if (tile != null)
            {
                yield return tile;
            }

            tile = this.Adjust(1, 1);

            if (tile != null)
            {
                yield return tile;
            }
        }

        /// <summary>
        /// Returns the number of tiles within the given radius, including the centre tile
        /// </summary>
        [Pure]
        public static int NumberOfSurroundingTiles(int radius)
        {
            Contract.Requires<ArgumentOutOfRangeException>(radius >= 0);

            // For example, radius 2 gives width 5 and 25 tiles. This is the full square, not the
            // count actually returned at map edges, where off-map tiles are dropped.
            int width = (radius * 2) + 1;

            // sq
            return width * width;
        }

        /// <summary>
        /// Determines if this tile has a settlement, regardless of owner
        /// </summary>
        [Pure]
        public bool HasSettlement()
        {
            return this.World.SettlementExists(this);
        }

        /// <summary>
        /// Gets the settlement on this tile
        /// </summary>
        [Pure]
        public Settlement Settlement
        {
            get
            {
                return this.World.GetSettlement(this);
            }
        }

        /// <summary>
        /// Gets the settlement on this tile
        /// </summary>
        [Pure]
        public bool TryGetSettlement(out Settlement settlement)
        {
            return this.World.TryGetSettlement(this, out settlement);
        }

        /// <summary>
        /// Returns whether there is at least one river on this tile
        /// </summary>
        [Pure]
        public bool IsOnRiver()
        {
            int total;
            // A tile absent from RiverCount counts as having no river rather than raising an
            // error.
            return this.WorldMap.RiverCount.TryGetValue(this, out total) && total > 0;
        }

        /// <summary>
        /// Returns whether this tile and another tile have a river between them
        /// </summary>
        [Pure]
        public bool HasRiver(Tile other)
        {
            Contract.Requires<ArgumentNullException>(other != null, "other");

            return this.WorldMap.HasRiver(this, other);
        }

        /// <summary>
        /// Returns whether there is at least one improvement on this tile
        /// </summary>
        [Pure]
        public bool HasImprovements()
        {
            return this.Improvements.Any();
        }

        /// <summary>
        /// Gets the improvements on this tile
        /// </summary>
        [Pure]
        public IEnumerable<Improvement> Improvements
        {
            get
            {
                return this.World.Improvements.GetValues(this);
            }
        }

        /// <summary>
        /// Determines if this tile is next to fresh water (i.e. has a river or is next to something that does)
        /// </summary>
        [Pure]
        public bool IsNextToFreshWater
        {
            get
            {
                // Only the 8 neighbours are checked for fresh-water landscape. The tile's own
                // landscape is not checked unless it has a river.
                return this.IsOnRiver() || this.SurroundingTiles1().Any(tile => tile.Landscape.IsFreshWater);
            }
        }

        /// <summary>
        /// Gets whether this tile is irrigated by its owner
        /// </summary>
        [Pure]
        public bool IsIrrigated
        {
            get
            {
                // An unowned tile is never irrigated. The connectivity search is rebuilt on every
                // access, so read this once per update.
                return this.Owner != null && new IrrigationConnectivity(this.Owner).IsConnectedToFreshWater(this);
            }
        }

        /// <summary>
        /// Determines whether this tile has any improvements that can spread irrigation
        /// </summary>
        [Pure]
        public bool HasIrrigationSpreadingImprovement()
        {
            // With no owner this passes null to SpreadsIrrigation.
            return this.Improvements.Any(improvement => improvement.SpreadsIrrigation(this.Owner));
        }

        /// <summary>
        /// Returns the total defense value of this tile
        /// </summary>
        [Pure]
        public int DefenceValue()
        {
            int ret = 0;

            if (this.Relief != null)
            {
                ret += this.Relief.Defence;
            }

            if (this.Flora != null)
            {
                ret += this.Flora.Defence;
            }

            // Obsolete improvements still add defence here, unlike UpdateValues, which skips them.
            foreach (Improvement improvement in this.Improvements)
            {
                ret += improvement.Defence;
            }

            return ret;
        }

        /// <summary>
        /// Updates the adjacency the current tile has on water
        /// </summary>
        public void UpdateCoast()
        {
            // Water tiles have no coast. Only land tiles next to water get one.
            if (this.landscape.IsWater)
            {
                this.coast = null;
                return;
            }

            Tile t1 = this.Adjust(-1, -1);
            Tile t2 = this.Adjust(-1, 0);
            Tile t3 = this.Adjust(-1, 1);
            Tile t4 = this.Adjust(0, -1);
            Tile t6 = this.Adjust(0, 1);
            Tile t7 = this.Adjust(1, -1);
            Tile t8 = this.Adjust(1, 0);
            Tile t9 = this.Adjust(1, 1);

            // allow null tiles
            bool tile1IsWater = t1 != null && t1.Landscape.IsWater;
            bool tile2IsWater = t2 != null && t2.Landscape.IsWater;
            bool tile3IsWater = t3 != null && t3.Landscape.IsWater;
            bool tile4IsWater = t4 != null && t4.Landscape.IsWater;

            bool tile6IsWater = t6 != null && t6.Landscape.IsWater;
            bool tile7IsWater = t7 != null && t7.Landscape.IsWater;
            bool tile8IsWater = t8 != null && t8.Landscape.IsWater;
            bool tile9IsWater = t9 != null && t9.Landscape.IsWater;

            string found = string.Empty;

            if (tile8IsWater)
            {
                found = found + "Bottom ";
            }

            if (tile4IsWater)
            {
                found = found + "Left ";
            }

            if (tile2IsWater)
            {
                found = found + "Top ";
            }

            if (tile6IsWater)
            {
                found = found + "Right ";
            }

            // Diagonals count only when neither orthogonal neighbour touching that corner is
            // water. For example, water at the bottom and bottom-left gives "Bottom", not "Bottom
            // BL".
            if (tile7IsWater && !tile8IsWater && !tile4IsWater)
            {
                found = found + "BL ";
            }

            if (tile1IsWater && !tile2IsWater && !tile4IsWater)
            {
                found = found + "TL ";
            }

            if (tile3IsWater && !tile2IsWater && !tile6IsWater)
            {
                found = found + "TR ";
            }

            if (tile9IsWater && !tile8IsWater && !tile6IsWater)
            {
                found = found + "BR ";
            }

            // The order of the parts matters: edges come first in Bottom/Left/Top/Right order,
            // then corners in BL/TL/TR/BR order. Each key must match a Coast resource name
            // exactly, as in "Bottom Left TL".
            this.coast = found.Length > 0 ? NamedResource<Coast>.Obtain(found.TrimEnd()) : null;
        }

        /// <summary>
        /// Gets or sets the settlement working this tile
        /// </summary>
        public Settlement WorkedBy
        {
            [Pure]
            get
            {
                return this.workedBy;
            }

            set
            {
                // The field is only changed directly when the settlement's Working list already
                // agrees. Otherwise FocusOn or UnfocusOn is called, and is expected to set this
                // property again, so the two sides stay in sync.
                if (value == null)
                {
                    if (this.workedBy != null)
                    {
                        if (this.workedBy.Working.Contains(this))
                        {
                            this.workedBy.UnfocusOn(this);
                        }
                        else
                        {
                            // This handles a stale link, where the settlement no longer lists this
                            // tile, by just clearing the field.
                            this.workedBy = null;
                        }
                    }
                }
                else if (value.Working.Contains(this))
                {
                    this.workedBy = value;
                }
                else
                {
                    value.FocusOn(this);
                }
            }
        }

        /// <summary>
        /// Updates the values of the tile from its base values
        /// </summary>
        public void UpdateValues()
        {
            // Flat bonuses are summed first. Percentages from improvements and technologies are
            // collected separately and applied once, at the end, to the total.
            TileValues percentages = new TileValues(0, 0, 0, 0);
            this.values = new TileValues(0, 0, 0, 0);

            this.values.PlusEquals(this.landscape.Values);

            if (this.relief != null)
            {
                this.values.PlusEquals(this.relief.Values);
            }

            if (this.coast != null)
            {
                this.values.PlusEquals(this.coast.Values);
            }

            if (this.flora != null)
            {
                this.values.PlusEquals(this.flora.Values);
            }

            if (this.IsOnRiver())
            {
                this.values.PlusEquals(GameResources.RiverValues);
            }

            // A resource adds yield only if the owner can see it, and this can be evaluated with a
            // null owner.
            if (this.resource != null && this.resource.IsVisibleFor(this.Owner))
            {
                this.values.PlusEquals(this.resource.Values);
            }

            foreach (Empires.Core.Improvement improvement in this.Improvements)
            {
                // Improvements on an unowned tile contribute nothing. Obsolescence is judged
                // against the current owner.
                if (this.Owner != null && !improvement.IsObsoleteFor(this.Owner))
                {
                    // Landscape, relief, coast, flora and river use PlusEquals, while improvements
                    // and technologies use the checked variant with this tile.
                    this.values.CheckedPlusEquals(this, improvement.Values);
                    percentages.CheckedPlusEquals(this, improvement.PercentageValues);
                }
            }

            if (this.Owner != null)
            {
                foreach (Technology tech in this.Owner.Researched)
                {
                    this.values.CheckedPlusEquals(this, tech.Values);
                    percentages.CheckedPlusEquals(this, tech.PercentageValues);
                }
            }

            this.values.ApplyPercentage(percentages);
        }

        /// <summary>
        /// Returns the improvement queue
        /// </summary>
        [Pure]
        public ImprovementQueue ImprovementQueue
        {
            get
            {
                return this.improvementQueue;
            }
        }

        #region ISerializable Members

        /// <summary>
        /// Deserializes this object from a tokenized piece of JSON
        /// </summary>
        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null);

            // Coast is cleared and not read back, even though Detailed saves write it. UpdateCoast
            // has to run after the whole map is loaded, since it reads the neighbours.
            this.values = new TileValues(0, 0, 0, 0);
            this.coast = null;
            // A missing Landscape key leaves the landscape null, which breaks the non-null rule
            // the setter enforces. Saves always include it when set.
            GameResources.Read(root, "Landscape", out this.landscape, null);
            GameResources.Read(root, "Relief", out this.relief, null);
            GameResources.Read(root, "Flora", out this.flora, null);
            GameResources.Read(root, "Resource", out this.resource, null);
            // Fields are assigned directly, so loading raises no change events.
            GameResources.Read(root, "Owner", out this.empire);
            GameResources.Read(root, "ImprovementQueue", this.improvementQueue);
        }

        /// <summary>
        /// Serializes this object to a JSON object
        /// </summary>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);

            w.WriteStartObject();

            w.WritePropertyName("Location");
            w.WriteValue(this.name);

            if (this.landscape != null)
            {
                w.WritePropertyName("Landscape");
                w.WriteValue(this.landscape.Name);
            }

            if (this.relief != null)
            {
                w.WritePropertyName("Relief");
                w.WriteValue(this.relief.Name);
            }

            if (this.flora != null)
            {
                w.WritePropertyName("Flora");
                w.WriteValue(this.flora.Name);
            }

            // Coast and Values are derived data, written only at Detailed level. Deserialize
            // ignores both and rebuilds them instead.
            if (detailLevel == SerializeLevel.Detailed && this.coast != null)
            {
                w.WritePropertyName("Coast");
                w.WriteValue(this.coast.Name);
            }

            if (this.resource != null)
            {
                w.WritePropertyName("Resource");
                w.WriteValue(this.resource.Name);
            }

            if (this.Owner != null)
            {
                w.WritePropertyName("Owner");
                w.WriteValue(this.Owner.Name);
            }

            // The queue is written only when it has items. On load a missing key is handled by
            // GameResources.Read.
            if (this.improvementQueue.Items.Any())
            {
                w.WritePropertyName("ImprovementQueue");
                this.improvementQueue.Serialize(w, detailLevel);
            }

            if (detailLevel == SerializeLevel.Detailed)
            {
                w.WritePropertyName("Values");
                this.values.Serialize(w, detailLevel);
            }

            w.WriteEndObject();
        }

        #endregion

        #region IHashable Members

        /// <summary>
        /// Causes the hasher to hash all its data
        /// </summary>
        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);

            // Field order and presence feed the hash, so a null layer is skipped rather than
            // hashed as a marker. Adding a field changes every tile's fingerprint.
            h.Update(this.name);
            h.Update(this.rowAsInt);
            h.Update(this.column);
            // This throws if the landscape is null.
            h.Update(this.landscape.Name);
            if (this.relief != null)
            {
                h.Update(this.relief.Name);
            }

            if (this.coast != null)
            {
                h.Update(this.coast.Name);
            }

            if (this.flora != null)
            {
                h.Update(this.flora.Name);
            }

            if (this.resource != null)
            {
                h.Update(this.resource.Name);
            }

            if (this.empire != null)
            {
                h.Update(this.empire.Name);
            }

            h.Update(this.values);
            h.Update(this.improvementQueue);
            if (this.workedBy != null)
            {
                // The worker is identified by its location's name rather than by the settlement
                // itself.
                h.Update(this.workedBy.Location.name);
            }
        }

        #endregion

        /// <summary>
        /// Generic get hashcode
        /// </summary>
        [Pure]
        public override int GetHashCode()
        {
            // index is unique per tile within one map, so the hash is stable and cheap. Equality
            // is still by reference because Equals is not overridden.
            return this.index;
        }
    }
}
