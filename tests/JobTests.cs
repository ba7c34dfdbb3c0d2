/*
 * xunit tests of the whole pipeline. Text is compiled and checked through ToolForm's non-public
 * static Verify, called by reflection. It is then resolved into a SimulationModel and run to CSV
 * or idly. Run prepends Times, so runs go from 0 to 10 in steps of 0.02, which is 501 rows.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;

using MapSim.Computations;
using MapSim.Simulations;
using MapSim.Simulations.Utils;
using MapSim.Syntacsis;
using MapSim.WinForms;
using Xunit;

namespace MapSim.Tests
{
	public class JobTests
	{
		const string Times = "starttime = 0.0;\r\nstoptime = 10.0;\r\ndt = 0.02;\r\n";

		static CompDomain Compile(string text)
		{
			CompDomain domain = SystemCompiler.CompileSystem(text, true).Domain;
			try
			{
				// Reflection wraps thrown exceptions in TargetInvocationException; rethrowing the
				// inner one lets tests check its type and message.
				typeof(ToolForm).GetMethod("Verify", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { domain });
			}
			catch (TargetInvocationException e)
			{
				throw e.InnerException;
			}
			return domain;
		}

		static string[] Run(string text, SimulationMethod method, SimulationRandomness randomness = SimulationRandomness.Simple)
		{
			SimulationModel model = CompResolver.Resolve(JobTests.Compile(Times + text));
			StringWriter writer = new StringWriter();
			WritingIterator.Iterate(model.Simulate(new SimulationContext { Method = method, Randomness = randomness }), writer);
			// Splitting with RemoveEmptyEntries drops the empty piece after the final newline.
			return writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
		}

		static double Last(string[] lines, int column)
		{
			// Columns follow unit index order: time, starttime, stoptime, dt, then units in order
			// of first mention.
			return Double.Parse(lines.Last().Split(',')[column], System.Globalization.CultureInfo.InvariantCulture);
		}

		[Theory]
		[InlineData("x = 1\r\ny = 2;", 7)]
		[InlineData("x = 1 $ 2;", 6)]
		[InlineData("x = foo(1);", 4)]
		public void SyntacticErrorsLocateTheCharacterAtFault(string text, int position)
		{
			// Offsets are zero-based: in "x = 1 $ 2;" the '$' is at 6.
			Assert.Equal(position, Assert.Throws<SyntacticException>(() => SystemCompiler.CompileSystem(text, true)).Location.Position);
		}

		[Theory]
		[InlineData(Times + "y = z;", "y z", "Variable z cannot be resolved")]
		[InlineData(Times + "a = b; b = a;", "a b", "Variable a cannot be resolved")]
		[InlineData("starttime = 0; stoptime = 1;", "dt", "The model cannot be integrated...")]
		public void VerifyReportsUnresolvedUnits(string text, string unresolved, string message)
		{
			// In "y = z" z is never defined, so neither y nor z can be traced; in the third case
			// dt is never given.
			CompDomain domain = SystemCompiler.CompileSystem(text, true).Domain;
			Assert.Equal(unresolved, String.Join(" ", domain.UnresolvedUnits.Select(unit => unit.GetFullName())));
			Assert.Equal(message, Assert.ThrowsAny<Exception>(() => JobTests.Compile(text)).Message);
		}

		[Fact]
		public void DescribeShowsDefinitionsCountsAndTrace()
		{
			CompSystem system = SystemCompiler.CompileSystem(Times + "init x = 1; x' = -x; y = 2 * x + w;", true);
			StringWriter writer = new StringWriter();
			CompSystemDescriptor.DescribeUnits(system, writer);
			CompSystemDescriptor.DescribeTrace(system.Domain, writer);
			string text = writer.ToString();
			// x is referenced twice, in -x and in 2 * x. Nothing references y, and the statements'
			// own names do not count.
			Assert.Contains("x: init x = 1; x' = -x; Counter: 2", text);
			Assert.Contains("y: y = ((2 * x) + w); Counter: 0", text);
			// time is traced after starttime, in the second pass. y waits on w, which has no
			// definition.
			Assert.Contains("1. starttime\r\n2. stoptime\r\n3. dt\r\n4. x\r\n5. time\r\ny is not resolved\r\nw is not resolved", text.Replace(Environment.NewLine, "\r\n"));
		}

		[Fact]
		public void GeneratedModelCompilesAndComputes()
		{
			CompDomain domain = JobTests.Compile(Times + "init x = 2; x' = -k * x; y = sqrt(x) + time / 4; k = 0.5;");
			StringWriter writer = new StringWriter();
			CodeDomProvider provider = new Microsoft.CSharp.CSharpCodeProvider();
			provider.GenerateCodeFromCompileUnit(CompGenerator.Generate(domain), writer, new CodeGeneratorOptions());
			CompilerResults results = provider.CompileAssemblyFromSource(new CompilerParameters { GenerateInMemory = true }, writer.ToString());
			Assert.False(results.Errors.HasErrors);
			Type type = results.CompiledAssembly.GetType("MapSim.Generated.Model");
			object model = Activator.CreateInstance(type);
			type.GetMethod("Initialize").Invoke(model, null);
			// time is set by hand because Evaluate does not compute it. With k = 0.5 and x = 2, y
			// = sqrt(2) + 2 / 4 and x_d = -0.5 * 2 = -1.
			type.GetField("time").SetValue(model, 2.0);
			type.GetMethod("Evaluate").Invoke(model, null);
			Assert.Equal(Math.Sqrt(2) + 0.5, (double) type.GetField("y").GetValue(model), 12);
			Assert.Equal(-1.0, (double) type.GetField("x_d").GetValue(model), 12);
		}

		[Fact]
		public void RunWritesTheCsv()
		{
			// The derivative can come before init because computation follows the trace, not the
			// text.
			string[] lines = JobTests.Run("x' = -c * x; init x = 1; c = 1;", SimulationMethod.RungeKutta4);
			Assert.Equal("time,starttime,stoptime,dt,x,c", lines[0]);
			// One header line plus 501 rows; x ends near e^-10, and c stays 1.
			Assert.Equal(502, lines.Length);
			Assert.Equal(10.0, JobTests.Last(lines, 0), 9);
			Assert.Equal(Math.Exp(-10), JobTests.Last(lines, 4), 9);
			Assert.Equal(1.0, JobTests.Last(lines, 5));
		}

		[Fact]
		public void HigherOrderMethodsAreMoreAccurate()
		{
			double[] errors = Array.ConvertAll(new[] { SimulationMethod.Euler, SimulationMethod.RungeKutta2, SimulationMethod.RungeKutta4 },
				method => Math.Abs(JobTests.Last(JobTests.Run("init x = 1; x' = -x;", method), 4) - Math.Exp(-10)));
			// The error at time 10 should shrink from Euler to Heun to classic Runge-Kutta.
			Assert.True(errors[0] > errors[1] && errors[1] > errors[2], String.Join(" ", errors));
		}

		[Theory]
		[InlineData(SimulationRandomness.Simple)]
		[InlineData(SimulationRandomness.Strong)]
		public void RandomIsUniformInUnitInterval(SimulationRandomness randomness)
		{
			// Skip(1) drops the header; column 4 is r, and at least 400 of the 501 draws must
			// differ.
			double[] values = JobTests.Run("r = random();", SimulationMethod.Euler, randomness).Skip(1)
				.Select(line => Double.Parse(line.Split(',')[4], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
			Assert.All(values, r => Assert.InRange(r, 0, 0.9999999999));
			Assert.True(values.Distinct().Count() > 400);
		}

		[Theory]
		[InlineData(Times + "y = exp(1000 * time);", "Variable y is not a finite number at time 0.72")]
		[InlineData("starttime = 0; stoptime = 1; dt = 0;", "Variable dt is not positive at time 0")]
		public void IdleRunReportsSimulationErrors(string text, string message)
		{
			SimulationModel model = CompResolver.Resolve(JobTests.Compile(text));
			// The default context is Euler with Simple randomness; dt = 0 fails before any step is
			// yielded.
			Assert.Equal(message, Assert.Throws<SimulationException>(() => IdleIterator.Iterate(model.Simulate(new SimulationContext()))).Message);
		}
	}
}
