using System;
using System.Diagnostics.Contracts;

namespace Empires.Core.Map.Util
{
    /// <summary>
    /// Creates a world map based off the tiles' latitudes.
    /// </summary>
    public sealed class LatitudeMap
    {
        public int Height { get; private set; }

        public int Width { get; private set; }

        public float PolarMinimum { get; private set; }

        public float EquatorMaximum { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LatitudeMap"/> class.
        /// </summary>
        /// <param name="height">The height of the map grid.</param>
        /// <param name="width">The width of the map grid.</param>
        /// <param name="min">The minimum value, at the poles.</param>
        /// <param name="max">The maximum value, at the equator.</param>
        public LatitudeMap(int height, int width, float min, float max)
        {
            Contract.Requires<ArgumentOutOfRangeException>(height > 0);
            Contract.Requires<ArgumentOutOfRangeException>(width > 0);
            Contract.Requires<ArgumentOutOfRangeException>(max >= min);

            Height = height;
            Width = width;
            PolarMinimum = min;
            EquatorMaximum = max;
        }

        [Pure]
        public float[,] Generate()
        {
            var islandMap = new float[Width,Height];

            int mid = Height/2;
            float half = EquatorMaximum - PolarMinimum;
            // Integer division means an odd height steps by the same interval as the height one
            // less; with height 4, min 0 and max 1 the rows are 0, 0.5, 1, 0.5.
            float interval = half/(Height/2);
            float y = PolarMinimum;

            for (int i = 0; i < Height; i++)
            {
                for (int j = 0; j < Width; j++)
                {
                    islandMap[j, i] = y;
                }

                // Rows up to mid climb toward EquatorMaximum and later rows fall back, so the peak
                // lands on row mid.
                if (i < mid)
                    y += interval; // upper half
                else
                    y -= interval; // lower half
            }
            return islandMap;
        }
    }
}
