using Empires.Utils.Numeric;
using System;
using System.Diagnostics.Contracts;

namespace Empires.Core.Map.Util
{
    /// <summary>
    /// Generates a world map using the diamond-square algorithm.
    /// </summary>
    /// <see href="http://www.gameprogrammer.com/fractal.html#diamond"/>
    sealed class DiamondSquare
    {
        public double Roughness { get; private set; }

        public double BigSize { get; private set; }

        readonly Random rnd = new Random();

        public float[,] Generate(int width, int height, double roughness)
        {
            var island = new float[width, height];

            // Pick a random seed for the four corner points.
            double v = rnd.NextDouble()/4, // Heat:[0,1] -> Noise:[0,0.25]
                   w = rnd.NextDouble()/4,
                   x = rnd.NextDouble()/4,
                   y = rnd.NextDouble()/4;

            // Setup stuff.
            Roughness = roughness;
            // BigSize scales displacement so a cell's noise shrinks with its size; for a 64 by 32
            // grid it is 96.
            BigSize = width + height;

            DivideGrid(island, 0, 0, width, height, v, w, x, y);

            return island;
        }

        /// <summary>
        /// Splits the rectangle at (x, y) into four quadrants, passing interpolated corner values
        /// down until a cell is one or two tiles wide, then writes the averaged value.
        /// </summary>
        void DivideGrid(float[,] points, double x, double y, double width, double height, double c1, double c2, double c3, double c4)
        {
            // Floor of the small size
            int smallsize_x = (int)Math.Floor(width/2), smallsize_y = (int)Math.Floor(height/2);

            // Odd sizes give unequal halves: a width of 5 splits into 2 and 3, so the right and
            // lower quadrants take the remainder.
            if(width > 1 || height > 1)
            {
                // Calculate the heights of the  midpoints.
                double midpoint = (c1 + c2 + c3 + c4)/4 + Displace(smallsize_x + smallsize_y),
                       edge1 = (c1 + c2)/2,  // n
                       edge2 = (c2 + c3)/2,  // e
                       edge3 = (c3 + c4)/2,  // s
                       edge4 = (c4 + c1)/2;  // w

                // Check they're still in range, or random noise will ruin everything
                midpoint = Rectify(midpoint);
                // Edge values are averages of values already in [0, 1], so only the displaced
                // midpoint can leave the range; all five are clamped anyway.
                edge1 = Rectify(edge1);
                edge2 = Rectify(edge2);
                edge3 = Rectify(edge3);
                edge4 = Rectify(edge4);

                // Now we can subdivide again, and again, etc...
                DivideGrid(points, x,           y,            smallsize_x,         smallsize_y,          c1,       edge1,    midpoint, edge4);
                DivideGrid(points, x+smallsize_x,y,            width - smallsize_x, smallsize_y,          edge1,    c2,       edge2,    midpoint);
                DivideGrid(points, x+smallsize_x,y+smallsize_y,width - smallsize_x, height - smallsize_y, midpoint, edge2,    c3,       edge3);
                DivideGrid(points, x,           y+smallsize_y, smallsize_x,         height - smallsize_y, edge4,    midpoint, edge3,    c4);
            }
            else
            {
                // We've reached a pixel, so we just need to average out the four corner values.
                var c = (float) (c1 + c2 + c3 + c4)/4;
                points[(int)x, (int)y] = c;

                // Assign the point to pixels we might have skipped the colour value of.
                if (width == 2)
                    points[(int) (x + 1), (int) (y + 0)] = c;

                // A cell of size 2 in either direction floors its half to 1, yielding a zero-sized
                // quadrant on that side, so the skipped neighbour tiles are filled here.
                if (height == 2)
                    points[(int) (x + 0), (int) (y + 1)] = c;

                if (width == 2 && height == 2)
                    points[(int) (x + 1), (int) (y + 1)] = c;

            }
        }

        [Pure]
        static double Rectify(double num)
        {
            return num.Clamp(0, 1);
        }

        double Displace(double SmallSize)
        {
            // Displacement is uniform in [-max/2, max/2]; a 16 by 16 cell on a 64 by 64 map with
            // roughness 1 gets max 32/128 = 0.25, so at most ±0.125.
            double max = SmallSize/BigSize*Roughness;
            return (rnd.NextDouble() - 0.5)*max;
        }
    }
}
