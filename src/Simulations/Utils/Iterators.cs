/*
 * Consumes the lazy step sequence, which is what actually runs the simulation. WritingIterator
 * writes CSV: a header of names from the first step, then one row per step in round-trip invariant
 * format. IdleIterator only runs the sequence, so simulation errors still surface.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MapSim.Simulations.Utils
{
	public static class WritingIterator
	{
		public static void Iterate(IEnumerable<SimulationStep> steps, TextWriter writer)
		{
			bool header = true;
			foreach (SimulationStep step in steps)
			{
				// The header is written only before the first row; an empty sequence writes
				// nothing.
				if (header)
					writer.WriteLine(String.Join(",", step.Names));
				header = false;
				writer.WriteLine(String.Join(",", Array.ConvertAll(step.Values, x => x.ToString("R", CultureInfo.InvariantCulture))));
			}
		}
	}

	public static class IdleIterator
	{
		public static void Iterate(IEnumerable<SimulationStep> steps)
		{
			foreach (SimulationStep step in steps)
			{
			}
		}
	}
}
