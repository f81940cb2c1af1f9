// Replacement for the maker's utility library (OBDEREN.Common.Utils.NumericExtensions).
using System;

namespace OBDEREN.Common.Utils.NumericExtensions
{
    public static class NumericExtension
    {
        /// <summary> Like Next: from min up to, not including, max; min when max isn't above it. </summary>
        public static long NextLong(this Random rand, long min, long max)
        {
            return max <= min ? min : rand.NextInt64(min, max);
        }
    }
}
