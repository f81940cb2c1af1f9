using System;

namespace OBDEREN.Testbench
{
	// ReSharper disable once InconsistentNaming
	public interface IRandRange
	{
		/// <summary>
		/// Value produced by the latest RandBetween call.
		/// </summary>
		object RandValue { get; }

		void RandBetween(Random rand);
	}
}
