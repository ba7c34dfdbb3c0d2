/*
 * Turns a domain into a SimulationModel of delegates. Names come in unit order. For each traced
 * unit the model gets its index, a computation of its definition, and its derivative or null.
 * Compile builds the delegate tree bottom-up, and variables read the values array at their bound
 * index.
 */
using System;

using MapSim.Simulations;
using MapSim.Syntacsis;

namespace MapSim.Computations
{
	public static class CompResolver
	{
		public static SimulationModel Resolve(CompDomain domain)
		{
			SimulationModel model = new SimulationModel();
			model.Names = domain.Units.ConvertAll(unit => unit.Name).ToArray();
			foreach (CompUnit unit in domain.Trace)
			{
				model.Units.Add(unit.Index);
				model.Computations.Add(CompResolver.Compile(unit.Definition));
				model.Derivatives.Add(unit.Derivative == null ? null : CompResolver.Compile(unit.Derivative));
			}
			return model;
		}

		static Computation Compile(Expression e)
		{
			// Children are compiled once here and captured by the lambdas, so each evaluation only
			// calls delegates.
			Computation[] args = Array.ConvertAll(e.Args, CompResolver.Compile);
			switch (e.Kind)
			{
				case 'n': return (v, random) => e.Value;
				case 'v': return (v, random) => v[e.Index];
				case '~': return (v, random) => -args[0](v, random);
				case '+': return (v, random) => args[0](v, random) + args[1](v, random);
				case '-': return (v, random) => args[0](v, random) - args[1](v, random);
				case '*': return (v, random) => args[0](v, random) * args[1](v, random);
				case '/': return (v, random) => args[0](v, random) / args[1](v, random);
				default:
					if (e.Method == null)
						return (v, random) => random();
					// Math functions run by reflection with boxed double arguments; the result is
					// converted back to double.
					return (v, random) => Convert.ToDouble(e.Method.Invoke(null, Array.ConvertAll(args, arg => (object) arg(v, random))));
			}
		}
	}
}
