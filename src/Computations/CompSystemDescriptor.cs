/*
 * Writes text reports of a compiled system. The first gives one line per unit with its expression,
 * initial value, derivative and usage counter. The second gives a numbered listing of the trace
 * followed by every unit not in it.
 */
using System.IO;

namespace MapSim.Computations
{
	public static class CompSystemDescriptor
	{
		public static void DescribeUnits(CompSystem system, TextWriter writer)
		{
			foreach (CompUnit unit in system.Domain.Units)
			{
				writer.Write(unit.GetFullName() + ":");
				if (unit.Expression != null)
					writer.Write(" " + unit.Name + " = " + unit.Expression + ";");
				if (unit.Initial != null)
					writer.Write(" init " + unit.Name + " = " + unit.Initial + ";");
				if (unit.Derivative != null)
					writer.Write(" " + unit.Name + "' = " + unit.Derivative + ";");
				writer.WriteLine(" Counter: " + unit.Counter);
			}
		}

		public static void DescribeTrace(CompDomain domain, TextWriter writer)
		{
			for (int i = 0; i < domain.Trace.Count; i++)
				writer.WriteLine((i + 1) + ". " + domain.Trace[i].GetFullName());
			foreach (CompUnit unit in domain.UnresolvedUnits)
				writer.WriteLine(unit.GetFullName() + " is not resolved");
		}
	}
}
