/*
 * Runs a compiled model as a fixed-step integration and yields each step's values. Simulate
 * computes all traced units once, then reads start, stop and dt from units 1 to 3. For round((stop
 * - start) / dt) + 1 times it calls Evaluate, checks that each value is finite, yields a copy, and
 * advances the states with the chosen explicit Runge-Kutta scheme. The arrays v (by unit index)
 * and k (by trace position) are shared and overwritten throughout.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace MapSim.Simulations
{
	public enum SimulationMethod { Euler, RungeKutta2, RungeKutta4 }

	public enum SimulationRandomness { Simple, Strong }

	public class SimulationContext
	{
		public SimulationMethod Method;
		public SimulationRandomness Randomness;
	}

	public class SimulationException : Exception
	{
		public SimulationException(string message) : base(message)
		{
		}
	}

	public class SimulationStep
	{
		public string[] Names;
		public double[] Values;
	}

	/// <summary>
	/// The values array is indexed by unit index; random returns a number in [0, 1).
	/// </summary>
	public delegate double Computation(double[] values, Func<double> random);

	/// <summary>
	/// Units 0 to 3 are time, starttime, stoptime and dt. Units, Computations and Derivatives are in
	/// trace order: a unit's index, what computes it (a state's initial value) and a state's derivative.
	/// </summary>
	public class SimulationModel
	{
		// Stage times (and weights of the previous stage) and weights of Euler, Heun and classic Runge-Kutta.
		static readonly double[][] Stages = { new[] { 0.0 }, new[] { 0.0, 1 }, new[] { 0.0, 0.5, 0.5, 1 } };
		static readonly double[][] Weights = { new[] { 1.0 }, new[] { 0.5, 0.5 }, new[] { 1 / 6.0, 1 / 3.0, 1 / 3.0, 1 / 6.0 } };

		public string[] Names;
		public List<int> Units = new List<int>();
		public List<Computation> Computations = new List<Computation>();
		public List<Computation> Derivatives = new List<Computation>();

		public IEnumerable<SimulationStep> Simulate(SimulationContext ctx)
		{
			Func<double> random = new Random().NextDouble;
			if (ctx.Randomness == SimulationRandomness.Strong)
			{
				RandomNumberGenerator generator = RandomNumberGenerator.Create();
				byte[] bytes = new byte[8];
				random = () =>
				{
					generator.GetBytes(bytes);
					// Keeps the top 53 bits of a random 64-bit integer and divides by 2^53, giving
					// [0, 1).
					return (BitConverter.ToUInt64(bytes, 0) >> 11) / 9007199254740992.0;
				};
			}
			double[] v = new double[this.Names.Length];
			// k holds derivatives by trace position j, not by unit index.
			double[] k = new double[this.Units.Count];
			for (int j = 0; j < this.Units.Count; j++)
				v[this.Units[j]] = this.Computations[j](v, random);
			double start = v[1], dt = v[3];
			// Written as !(dt > 0) so that NaN is rejected too.
			if (!(dt > 0))
				throw new SimulationException("Variable dt is not positive at time " + start);
			double[] stages = SimulationModel.Stages[(int) ctx.Method], weights = SimulationModel.Weights[(int) ctx.Method];
			// Example: start 0, stop 10 and dt 0.02 give n = 500, which is 501 steps at times 0 to
			// 10.
			long n = (long) Math.Round((v[2] - start) / dt);
			for (long i = 0; i <= n; i++)
			{
				double time = start + i * dt;
				this.Evaluate(v, time, random, k);
				for (int u = 0; u < v.Length; u++)
				{
					if (Double.IsNaN(v[u]) || Double.IsInfinity(v[u]))
						throw new SimulationException("Variable " + this.Names[u] + " is not a finite number at time " + time);
				}
				yield return new SimulationStep { Names = this.Names, Values = (double[]) v.Clone() };

				// k stays 0 for units that are not states, so only states move.
				double[] state = (double[]) v.Clone(), sum = new double[k.Length];
				// For stage s > 0 the states are moved from the saved state by dt * stages[s] * k
				// of the previous stage, then re-evaluated at time + stages[s] * dt. Each stage
				// adds weights[s] * k to sum; for RK4 the weights are 1/6, 1/3, 1/3 and 1/6.
				for (int s = 0; s < stages.Length; s++)
				{
					if (s > 0)
					{
						for (int j = 0; j < k.Length; j++)
							v[this.Units[j]] = state[this.Units[j]] + dt * stages[s] * k[j];
						this.Evaluate(v, time + stages[s] * dt, random, k);
					}
					for (int j = 0; j < k.Length; j++)
						sum[j] += weights[s] * k[j];
				}
				// The step is taken from the saved state, not from the last stage's values.
				for (int j = 0; j < k.Length; j++)
					v[this.Units[j]] = state[this.Units[j]] + dt * sum[j];
			}
		}

		/// <summary>
		/// Sets time, recomputes the non-state units other than time in trace order, then the
		/// derivatives, so the derivatives see refreshed values.
		/// </summary>
		void Evaluate(double[] v, double time, Func<double> random, double[] k)
		{
			v[0] = time;
			for (int j = 0; j < k.Length; j++)
			{
				if (this.Derivatives[j] == null && this.Units[j] != 0)
					v[this.Units[j]] = this.Computations[j](v, random);
			}
			for (int j = 0; j < k.Length; j++)
			{
				if (this.Derivatives[j] != null)
					k[j] = this.Derivatives[j](v, random);
			}
		}
	}
}
