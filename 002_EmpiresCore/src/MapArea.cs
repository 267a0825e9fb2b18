using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Core
{
    /// <summary>
    /// Holds reference to a defined area in the map.
    /// </summary>
    public sealed class MapArea
    {
        /// <summary>
        /// Holds reference to the tile at the top-left corner of the area.
        /// </summary>
        public Tile TopLeft { get; private set; }

        /// <summary>
        /// Holds the width of this area. Can't be greater than the map itself,
        /// can't be greater than the remaining distance until riches the
        /// right border (unless Map.HorizontalWrap is true).
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Holds the height of this area. Can't be greater than the map
        /// itself, can't be greater than the remaining distance until reaches
        /// the bottom border (unless Map.VerticalWrap is true).
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MapArea" /> class.
        /// </summary>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="topLeft">The top left tile.</param>
        public MapArea(Tile topLeft, int width, int height)
        {
            // @formatter:off

            Contract.Requires<ArgumentNullException>(topLeft != null);
            // Tiles carry their map, and every bound below is checked against that map's size.
            Contract.Requires<ArgumentNullException>(topLeft.WorldMap != null);
            Contract.Requires<ArgumentOutOfRangeException>(width > 0);
            Contract.Requires<ArgumentOutOfRangeException>(height > 0);
            Contract.Requires<ArgumentOutOfRangeException>(width <= topLeft.WorldMap.Width);
            Contract.Requires<ArgumentOutOfRangeException>(height <= topLeft.WorldMap.Height);
            // Columns are 1-based. On a map 10 wide, an area starting at column 8 may be at most
            // 10 - 8 + 1 = 3 wide unless the map wraps horizontally.
            Contract.Requires<ArgumentOutOfRangeException>(
                topLeft.WorldMap.HorizontalWrap || width <= (topLeft.WorldMap.Width - topLeft.Column + 1));
            Contract.Requires<ArgumentOutOfRangeException>(
                topLeft.WorldMap.VerticalWrap || height <= (topLeft.WorldMap.Height - topLeft.RowAsInt + 1));

            // @formatter:on

            TopLeft = topLeft;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Checks whether this area contains the given tile in a rectangle.
        /// </summary>
        /// <param name="other">The tile to check.</param>
        /// <returns>
        /// True if the area contains the given tile, otherwise false.
        /// </returns>
        [Pure]
        public bool Contains(Tile other)
        {
            Contract.Requires<ArgumentNullException>(other != null);
            Contract.Requires<EmpiresException>(other.WorldMap == TopLeft.WorldMap);

            var map = TopLeft.WorldMap;
            var top = TopLeft.RowAsInt;
            var left = TopLeft.Column;

            // Where's the given tile?

            // Vertically

            var top1 = TopLeft.RowAsInt;
            // The bounds are exclusive: an area at row 3 with Height 2 covers rows 3 and 4.
            var bot1 = top + Height;
            var inRows = other.RowAsInt >= top1 && other.RowAsInt < bot1;

            if (map.VerticalWrap)
            {
                top1 = 1;
                // The overflow past the bottom edge continues from row 1. With map Height 10, top
                // 9 and Height 4, bot1 is 13 - 10 = 3, so rows 1 and 2 also match. Max keeps the
                // range empty when nothing overflows.
                bot1 = Math.Max(bot1 - map.Height, top1);
                inRows |= other.RowAsInt >= top1 && other.RowAsInt < bot1;
            }

            // Horizontally

            var left1 = TopLeft.Column;
            var right1 = left + Width;
            var inColumns = other.Column >= left1 && other.Column < right1;

            if (map.HorizontalWrap)
            {
                left1 = 1;
                // Same wrap rule for columns: overflow beyond map.Width starts again at column 1.
                right1 = Math.Max(right1 - map.Width, left1);
                inColumns |= other.Column >= left1 && other.Column < right1;
            }

            // A tile must fall in both the row range and the column range, including their wrapped
            // parts.
            return inRows && inColumns;
        }

        /// <summary>
        /// Returns the tiles in this map area, the order is from top left
        /// downwards, then moves to the next column starting from
        /// TopLeft.RowAsInt, and so on. Wraps around borders when defined.
        /// </summary>
        /// <value>
        /// The tiles in this map area.
        /// </value>
        [Pure]
        public IEnumerable<Tile> Tiles
        {
            get
            {
                var map = TopLeft.WorldMap;
                var top = TopLeft.RowAsInt;
                var left = TopLeft.Column;
                var bottom = top + Height;
                var right = left + Width;

                // Columns are the outer loop, so the tiles come out column by column and each
                // column is walked top to bottom.
                for (var c = left; c < right; c++)
                {
                    for (var r = top; r < bottom; r++)
                    {
                        // Check whether we should wrap the tile row

                        var row = r;

                        // Wrapping uses modulo. With map Height 10, row 12 becomes 2. An exact
                        // multiple such as 20 gives 0, and that row then goes to map.Get as 0.
                        if ((row > map.Height) && map.VerticalWrap)
                            row %= map.Height;

                        // And now the column

                        var col = c;

                        if ((col > map.Width) && map.HorizontalWrap)
                            col %= map.Width;

                        // And don't yield null results
                        if ((row > map.Height) || (col > map.Width))
                            continue;

                        // A row or column past the edge of a map that does not wrap was skipped
                        // just above, so only in-range positions, or the 0 case, get here.
                        yield return map.Get(row, col);
                    }
                }
            }
        }
    }
}
