/*
 * Runs named test delegates one at a time and tallies their outcomes in four counters, logging
 * each result through Debug.Test; PrintDetails reports the totals afterwards.
 */
using System;

using Empires.Core;

namespace Empires.Test
{
    internal sealed class TestRecords
    {
        private int succeeded;
        private int failed;
        private int notImplemented;
        /// <summary>
        /// Counts results outside the three named values, such as an integer returned by a script
        /// and cast to Result.
        /// </summary>
        private int unknown;

        public void Test(Func<Result>fn, string name)
        {
            Debug.Test("Test {0}", name);
            Result result = Result.Failed;
            // A null delegate is counted as not implemented rather than failed.
            if (fn != null)
            {
                try
                {
                    result = fn();
                }
                catch (Exception ex)
                {
                    // Any exception counts as a failure; it is logged both in script-formatted
                    // form and as the full exception text.
                    Debug.Error(GameResources.FormatScriptException(ex));
                    Debug.Error(ex.ToString());
                    result = Result.Failed;
                }
            }
            else
            {
                result = Result.NotImplemented;
            }
            switch (result)
            {
                case Result.Succeeded:
                    Debug.Test("\tResult: succeeded.");
                    ++this.succeeded;
                    break;
                case Result.NotImplemented:
                    Debug.Test("\tResult: is not implemented.");
                    ++this.notImplemented;
                    break;
                case Result.Failed:
                    Debug.Test("\tResult: failed. <========================");
                    ++this.failed;
                    break;
                default:
                    Debug.Test("\tResult: Unknown.");
                    ++this.unknown;
                    break;
            }
            Debug.Test("");
        }

        public void PrintDetails()
        {
            // The total includes unknown results, though they get no line of their own, so the
            // listed lines may not add up to it.
            Debug.Test("Total number of tests: {0}", this.succeeded + this.failed + this.notImplemented + this.unknown);
            Debug.Test("Not implemented tests: {0}", this.notImplemented);
            Debug.Test("Failed tests: {0}", this.failed);
            Debug.Test("Successful tests: {0}", this.succeeded);
        }
    }
}
