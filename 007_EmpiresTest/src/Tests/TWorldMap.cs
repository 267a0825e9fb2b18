/*
 * Table-driven checks of the FlatAdjust and CircularAdjust helpers: each case feeds a value,
 * offset and max and compares the output with the expected entry.
 */
using Empires.Core;

namespace Empires.Test.Tests
{
    abstract class TWorldMap : WorldMap
    {
        /// <summary>
        /// Derives from WorldMap so the three-argument calls resolve to the base helpers; being
        /// abstract with a private constructor, it is never instantiated.
        /// </summary>
        TWorldMap() : base(null, 0, 0) { }
        static public Result FlatAdjust()
        {
            Result result = Result.Succeeded;
            int[] values = { 1, 2, 1, 20, 1, 5, 9, 20, 20 };
            int[] offsets = { -1, -1, -10, 1, 10, -4, -9, 1, 21 };
            int[] max = { 20, 20, 20, 20, 20, 20, 20, 20, 20 };
            // The arrays are read together by index, e.g. value 1, offset 10, max 20 is expected
            // to give 11.
            int[] expected = { 0, 1, 0, 0, 11, 1, 0, 0, 0 };
            for (int i = 0; i != expected.Length; ++i)
            {
                int adjust = FlatAdjust(values[i], offsets[i], max[i]);
                // A mismatch does not stop the loop, and which case failed is not logged.
                if (adjust != expected[i])
                    result = Result.Failed;
            }
            return result;
        }

        static public Result CircularAdjust()
        {
            Result result = Result.Succeeded;
            int[] values = { 1, 2, 1, 1, 20, 1, 11, 1, 20, 20, 1, 1, 2, 5, 20, 19, 19, 19, 6 };
            int[] offsets = { -1, -1, -10, 10, 1, 80, 80, -80, 21, 20, -2, -5, -5, -80, -80, -80, -20, -21, -60 };
            int[] max = { 20, 20, 20, 20, 20, 20, 20, 20, 20, 20, 20, 20, 20, 20, 20, 20, 20, 20, 20 };
            int[] expected = { 20, 1, 11, 11, 1, 1, 11, 1, 1, 20, 19, 16, 17, 5, 20, 19, 19, 18, 6 };
            for (int i = 0; i != expected.Length; ++i)
            {
                int adjust = CircularAdjust(values[i], offsets[i], max[i]);
                if (adjust != expected[i])
                    result = Result.Failed;
            }
            return result;
        }
    }
}
