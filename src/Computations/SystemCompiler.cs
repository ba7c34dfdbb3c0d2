/*
 * Parses model text into a domain of named units and orders them for computation. CompileSystem
 * seeds time, starttime, stoptime and dt at indices 0 to 3. It then attaches each statement to its
 * unit, creating units for every variable mentioned and counting their uses. Resolve adds a unit
 * to the trace once every variable in its definition is traced, and repeats until a pass adds
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MapSim.Syntacsis;

namespace MapSim.Computations
{
	public enum CompMethod { Euler, RungeKutta2, RungeKutta4 }

	public class CompUnit
	{
		public string Name;
		/// <summary>
		/// Position in Units, fixed when the unit is created.
		/// </summary>
		public int Index;
		public Expression Expression, Initial, Derivative;
		/// <summary>
		/// How many variable nodes in all statements refer to this unit.
		/// </summary>
		public int Counter;

		public string GetFullName()
		{
			return this.Name;
		}

		// What computes the unit once: its initial value for a state, else its expression.
		public Expression Definition
		{
			get { return this.Derivative != null ? this.Initial : this.Expression; }
		}
	}

	public class CompDomain
	{
		public List<CompUnit> Units = new List<CompUnit>();
		public List<CompUnit> Trace = new List<CompUnit>();

		public bool IsResolved
		{
			// Holds because a unit enters the trace only once, while it is unresolved.
			get { return this.Trace.Count == this.Units.Count; }
		}

		public List<CompUnit> UnresolvedUnits
		{
			get { return this.Units.FindAll(unit => !this.Trace.Contains(unit)); }
		}

		/// <summary>
		/// Any name mentioned creates a unit, so a variable used but never defined becomes a unit
		/// with a null definition and stays unresolved.
		/// </summary>
		public CompUnit GetUnit(string name)
		{
			CompUnit unit = this.Units.Find(u => u.Name == name);
			if (unit == null)
			{
				unit = new CompUnit { Name = name, Index = this.Units.Count };
				this.Units.Add(unit);
			}
			return unit;
		}

		public void Resolve()
		{
			// UnresolvedUnits is a fresh list per pass, but Trace.Contains is checked live, so a
			// unit can use one traced earlier in the same pass. Time comes first in Units yet
			// waits for the next pass, after starttime. Cycles such as "a = b; b = a;" never
			// enter.
			for (bool added = true; added; )
			{
				added = false;
				foreach (CompUnit unit in this.UnresolvedUnits)
				{
					// A unit with no definition is never traced.
					if (unit.Definition != null && unit.Definition.GetNodes().All(e => e.Kind != 'v' || this.Trace.Contains(this.Units[e.Index])))
					{
						this.Trace.Add(unit);
						added = true;
					}
				}
			}
		}
	}

	public class CompSystem
	{
		public CompDomain Domain;
	}

	public class SystemCompiler
	{
		public static CompSystem CompileSystem(string text, bool resolve)
		{
			CompDomain domain = new CompDomain();
			foreach (string name in new[] { "time", "starttime", "stoptime", "dt" })
				domain.GetUnit(name);
			// time starts at starttime; the run sets it at each step.
			domain.Units[0].Expression = new Expression { Kind = 'v', Name = "starttime", Index = 1 };
			foreach (Statement statement in Parser.Parse(text))
			{
				CompUnit unit = domain.GetUnit(statement.Name);
				// Binds every variable node to its unit's index and counts the reference.
				foreach (Expression e in statement.Expression.GetNodes())
				{
					if (e.Kind == 'v')
					{
						CompUnit used = domain.GetUnit(e.Name);
						e.Index = used.Index;
						used.Counter++;
					}
				}
				// A later statement of the same kind replaces an earlier one.
				if (statement.Kind == StatementKind.Initial)
					unit.Initial = statement.Expression;
				else if (statement.Kind == StatementKind.Derivative)
					unit.Derivative = statement.Expression;
				else
					unit.Expression = statement.Expression;
			}
			if (resolve)
				domain.Resolve();
			return new CompSystem { Domain = domain };
		}
	}
}
