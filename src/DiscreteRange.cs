/*
 * Holds integer intervals that draw a random long, and builds lists of them either as a fixed
 * number of near-equal segments or as one unit-wide interval per integer.
 */
using System;
using OBDEREN.Common.Utils.NumericExtensions;

namespace OBDEREN.Testbench
{
    public class DiscreteRange : IRandRange
    {
		public long LowerLimit;
		public long UpperLimit;
		public long Value;

		public object RandValue => Value;

		public void RandBetween(Random rand)
		{
			Value = rand.NextLong(LowerLimit, UpperLimit);
		}

		public override string ToString()
		{
			return $"0x{Value:x} (0x{LowerLimit:X} to 0x{UpperLimit:X})";
		}

		public static DiscreteRange[] InitRange(long min, long max, int segments)
		{
			DiscreteRange[] r = new DiscreteRange[segments];

			if (segments == 0)
			{
				return r;
			}

			// Dividing each bound separately avoids computing max - min; the per-segment deviation
			// spreads the rounding error, and v is pulled back once it adds up to a whole unit.
			// Example: 0 to 10 in 3 segments gives size 3.
			long segmentSize = (max / segments) - (min / segments);
			double deviationPerSegment = (min+(segments*segmentSize) - max)/((double)segments);
			double cumDeviation = 0.0;
			long v = min;

			int x = 0;
			DiscreteRange dr;
			do
			{
				dr = new DiscreteRange();
				dr.LowerLimit = v;

				r[x] = dr;

				v += segmentSize;
				dr.UpperLimit = v;

				cumDeviation += deviationPerSegment;

				long cL = (long)cumDeviation;
				if (cL != 0)
				{
					v -= cL;
					dr.UpperLimit = v;

					cumDeviation = 0.0;
				}


				x++;
			} while (x < segments);

			// Whatever deviation remains, the last segment ends exactly at max.
			dr.UpperLimit = max;

			return r;
		}

		public static DiscreteRange[] InitRange(long min, long max)
		{
			// Each interval is [v, v+1], so 0 to 2 yields [0,1], [1,2], [2,3].
			long sz = max - min + 1;

			DiscreteRange[] r = new DiscreteRange[sz];

			long v = min;

			for (int x = 0; x < sz; x++)
			{
				r[x] = new DiscreteRange();
				r[x].LowerLimit = v;
				v++;
				r[x].UpperLimit = v;
			}

			return r;
		}
    }
}
