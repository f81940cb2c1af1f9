/*
 * Represents intervals of doubles that can draw a uniform random value, and builds lists of them
 * by cutting a span into equal parts while leaving out a symmetric deadband around zero. InitRange
 * trims or splits parts that overlap the band, using the ordering operators to tell which side of
 * the band a part lies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBDEREN.Testbench
{
    public static class ContinuousRangeExt
    {
		public static bool IsInsideOf(this ContinuousRange cr, ContinuousRange of)
		{
			return of.LowerLimit <= cr.LowerLimit && of.UpperLimit >= cr.UpperLimit;
		}
	}
    public class ContinuousRange : IRandRange
    {
		public double LowerLimit;
		public double UpperLimit;
		public double Value;

		public object RandValue => Value;

		/// <summary>
		/// NextDouble is in [0, 1), so Value falls from LowerLimit up to but not including
		/// UpperLimit.
		/// </summary>
		public void RandBetween(Random rand)
		{			
			double r = rand.NextDouble();

			Value = LowerLimit + (UpperLimit - LowerLimit) * r;
		}

		public override string ToString()
		{
			return $"{Value.ToString("G4")} ({LowerLimit.ToString("G4")} to {UpperLimit.ToString("G4")})";
		}

		/// <summary>
		/// True when a reaches further up than b and starts no lower, so a part extending above the
		/// band counts as greater.
		/// </summary>
		public static bool operator > (ContinuousRange a, ContinuousRange b)
		{
			return a.UpperLimit > b.UpperLimit && a.LowerLimit >= b.LowerLimit;
		}

		public static bool operator < (ContinuousRange a, ContinuousRange b)
		{
			return a.UpperLimit < b.UpperLimit && a.LowerLimit < b.LowerLimit;
		}

		public static ContinuousRange[] InitRange(double min, double max, double deadband, int maxSegments)
		{
			List<ContinuousRange> l = new List<ContinuousRange>();

			double segmentSize = (max - min) / maxSegments;
			double lowerLimit = min;

			var del = Math.Abs(deadband);
			var DB = new ContinuousRange { LowerLimit = -del, UpperLimit = del };

			for (int x = 0; x < maxSegments; x++)
			{
				ContinuousRange a = new ContinuousRange();
				a.LowerLimit = lowerLimit;

				lowerLimit += segmentSize;

				a.UpperLimit = lowerLimit;

				// Example: min -10, max 10, deadband 1, four parts of 5: [-5,0] is cut to [-5,-1]
				// and [0,5] to [1,5].
				if (!a.IsInsideOf(DB))
				{
					// A part straddling the whole band satisfies neither > nor <, so it falls to
					// the else branch and is split into the parts below and above the band.
					ContinuousRange above = null;
					if (a > DB)
					{
						if (a.LowerLimit < DB.UpperLimit)
							a.LowerLimit = DB.UpperLimit;
					}
					else
					{
						if (a.UpperLimit > DB.UpperLimit)
							above = new ContinuousRange { LowerLimit = DB.UpperLimit, UpperLimit = a.UpperLimit };
						if (a.UpperLimit > DB.LowerLimit)
							a.UpperLimit = DB.LowerLimit;
					}

					l.Add(a);
					if (above != null)
						l.Add(above);
				}
			}

			return l.ToArray();
		}
    }
}
