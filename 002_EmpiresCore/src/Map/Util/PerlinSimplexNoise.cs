using System;
using System.Linq;

namespace Empires.Core.Map.Util
{
    /// <summary>
    /// Two dimensional simplex noise, sampled per tile. The seed shifts the sampled area, so each
    /// seed gives another map.
    /// </summary>
    static class PerlinSimplexNoise
    {
        /// <summary>Tiles per unit of noise space: features span about eight tiles.</summary>
        private const double Scale = 0.125;
        private static readonly double F2 = 0.5 * (Math.Sqrt(3) - 1);
        private static readonly double G2 = (3 - Math.Sqrt(3)) / 6;
        private static readonly int[][] Gradients =
        {
            new[] { 1, 1 }, new[] { -1, 1 }, new[] { 1, -1 }, new[] { -1, -1 },
            new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 },
        };
        private static readonly int[] Permutation = CreatePermutation();

        private static int[] CreatePermutation()
        {
            var rnd = new Random(0);
            int[] half = Enumerable.Range(0, 256).OrderBy(i => rnd.Next()).ToArray();
            return half.Concat(half).ToArray();
        }

        /// <summary>The noise at a tile, between 0 and 1.</summary>
        public static double Generate(int row, int column, float seed)
        {
            double x = column * Scale + seed * 1000, y = row * Scale + seed * 1000;

            // Skew into the simplex grid to find the triangle the point lies in.
            double s = (x + y) * F2;
            int i = (int)Math.Floor(x + s), j = (int)Math.Floor(y + s);
            double t = (i + j) * G2;
            double x0 = x - (i - t), y0 = y - (j - t);
            int i1 = x0 > y0 ? 1 : 0, j1 = 1 - i1;
            double x1 = x0 - i1 + G2, y1 = y0 - j1 + G2;
            double x2 = x0 - 1 + 2 * G2, y2 = y0 - 1 + 2 * G2;
            int ii = i & 255, jj = j & 255;

            double n = Corner(x0, y0, Permutation[ii + Permutation[jj]])
                     + Corner(x1, y1, Permutation[ii + i1 + Permutation[jj + j1]])
                     + Corner(x2, y2, Permutation[ii + 1 + Permutation[jj + 1]]);
            // 70 scales the sum to about [-1, 1]; it is then mapped to [0, 1].
            return Math.Max(0, Math.Min(1, (70 * n + 1) / 2));
        }

        private static double Corner(double x, double y, int hash)
        {
            double t = 0.5 - x * x - y * y;
            if (t < 0)
                return 0;
            int[] g = Gradients[hash & 7];
            t *= t;
            return t * t * (g[0] * x + g[1] * y);
        }
    }
}
