/*
 * A Windows Forms tool for editing model text and compiling it with SystemCompiler, then showing
 * generated C# source, showing a description of units and trace, writing a simulation run to a CSV
 * file, or running the simulation and discarding its output. Each action button compiles the
 * current modelBox text again, so no compiled result is kept between clicks. Verify stops code
 * generation and both simulation paths when the compiled domain is unresolved. The combo-box
 * indices are mapped to method and randomness values by index, so item order and the switch cases
 * must stay in step. A SyntacticException selects the offending character in the editor.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Text;
using System.IO;

using MapSim.Computations;
using MapSim.Computations.Exceptions;
using MapSim.Syntacsis;
using MapSim.Syntacsis.Utils;
using MapSim.Simulations;
using MapSim.Simulations.Utils;

namespace MapSim.WinForms
{
	public class ToolForm : Form
	{
		// Members
		SystemCompiler compiler;
		
		// Controls
		OpenFileDialog openDlg;
		SaveFileDialog saveDlg;
		/// <summary>
		/// Kept apart from saveDlg so simulation output gets the CSV filter while model saving
		/// keeps the text filter.
		/// </summary>
		SaveFileDialog runDlg;
		
		TextBox modelBox;
		Label methodLabel, rndLabel;
		Button loadBttn, saveBttn;
		Button genBttn, simulationBttn, testBttn, descrBttn;
		GroupBox ctxGroup, modelGroup, simulationGroup;
		/// <summary>
		/// methodBox items are matched by position to the cases 0 to 2 in Method and GetMethod;
		/// reordering the items means changing both switches.
		/// </summary>
		ComboBox methodBox, rndBox;

		public ToolForm()
		{
			this.compiler = new SystemCompiler();
			this.openDlg = new OpenFileDialog();
			this.openDlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
			
			this.saveDlg = new SaveFileDialog();
			this.saveDlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";

			this.runDlg = new SaveFileDialog();
			this.runDlg.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
			
			this.methodLabel = new Label();
			this.methodLabel.Location = new Point(8, 24);
			this.methodLabel.Text = "Method: ";
			this.methodLabel.AutoSize = true;
			
			this.methodBox = new ComboBox();
			this.methodBox.Bounds = new Rectangle(56, 21, 136, 21);
			this.methodBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.methodBox.Items.AddRange(new Object[] { "Euler", "2nd order Runge-Kutta", "4th order Runge-Kutta" });
			// Index 2 makes the 4th order Runge-Kutta the default method.
			this.methodBox.SelectedIndex = 2;

			this.rndLabel = new Label();
			this.rndLabel.Location = new Point(216, 24);
			this.rndLabel.Text = "Randomness: ";
			this.rndLabel.AutoSize = true;
			
			this.rndBox = new ComboBox();
			this.rndBox.Bounds = new Rectangle(288, 21, 136, 21);
			this.rndBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.rndBox.Items.AddRange(new Object[] { "Simple", "Strong" });
			// Index 0 is "Simple", which GetRandomness maps to SimulationRandomness.Simple.
			this.rndBox.SelectedIndex = 0;

			this.testBttn = new Button();
			// Coordinates of the buttons and combo boxes are relative to the group box each is
			// added to, not to the form.
			this.testBttn.Location = new Point(372, 24);
			this.testBttn.Text = "Idle Run";
			this.testBttn.Click += new EventHandler(this.OnTest);
			
			this.genBttn = new Button();
			this.genBttn.Location = new Point(12, 24);
			this.genBttn.Text = "Generate...";
			this.genBttn.Click += new EventHandler(this.OnGenerate);
			
			this.simulationBttn = new Button();
			this.simulationBttn.Location = new Point(456, 24);
			this.simulationBttn.Text = "Run...";
			this.simulationBttn.Click += new EventHandler(this.OnRun);

			this.descrBttn = new Button();
			this.descrBttn.Location = new Point(100, 24);
			this.descrBttn.Text = "Describe...";
			this.descrBttn.Click += new EventHandler(this.OnDescribe);

			this.modelBox = new TextBox();
			// Monospace font, half a point larger than the text box's default size.
			this.modelBox.Font = new Font(System.Drawing.FontFamily.GenericMonospace, this.modelBox.Font.Size + 0.5f);
			this.modelBox.Multiline = true;
			// Starting model text that sets the start time, stop time and time step.
			this.modelBox.Text = "starttime = 0.0;\r\nstoptime = 10.0;\r\ndt = 0.02;\r\n";
			this.modelBox.Bounds = new Rectangle(8, 24, 528, 280);
			this.modelBox.ScrollBars = ScrollBars.Both;

			this.loadBttn = new Button();
			this.loadBttn.Location = new Point(372, 320);
			this.loadBttn.Text = "Load...";
			this.loadBttn.Click += new EventHandler(this.OnLoad);
			
			this.saveBttn = new Button();
			this.saveBttn.Location = new Point(456, 320);
			this.saveBttn.Text = "Save...";
			this.saveBttn.Click += new EventHandler(this.OnSave);
			
			this.ctxGroup = new GroupBox();
			this.ctxGroup.FlatStyle = FlatStyle.System;
			this.ctxGroup.Text = " Parameters ";
			this.ctxGroup.Bounds = new Rectangle(8, 8, 544, 64);
			// Label and combo box pairs share a group; their absolute layout depends on the form
			// having a fixed size.
			this.ctxGroup.Controls.AddRange(new Control[] { this.methodBox, this.methodLabel, this.rndBox, this.rndLabel });

			this.modelGroup = new GroupBox();
			this.modelGroup.FlatStyle = FlatStyle.System;
			this.modelGroup.Bounds = new Rectangle(8, 80, 544, 360);
			this.modelGroup.Text = " Model ";
			this.modelGroup.Controls.Add(this.modelBox);
			this.modelGroup.Controls.Add(this.loadBttn);
			this.modelGroup.Controls.Add(this.saveBttn);

			this.simulationGroup = new GroupBox();
			this.simulationGroup.FlatStyle = FlatStyle.System;
			this.simulationGroup.Text = " Simulation ";
			this.simulationGroup.Bounds = new Rectangle(8, 448, 544, 64);
			this.simulationGroup.Controls.AddRange(new Control[] { this.genBttn, this.descrBttn, this.testBttn, this.simulationBttn });

			this.Controls.Add(this.ctxGroup);
			this.Controls.Add(this.modelGroup);
			this.Controls.Add(this.simulationGroup);
			
			// The title shows the version of the assembly that contains this form.
			Assembly executeAssembly = Assembly.GetAssembly(this.GetType());
			AssemblyName assemblyName = executeAssembly.GetName();

			this.ClientSize = new Size(560, 520);
			// Fixed border and no maximize box keep the hard-coded control positions valid.
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Text = "MapSim v" + assemblyName.Version;
		}
		
		// ----------------------------------------
		
		public CompMethod Method
		{
			get
			{
				// Index -1 (no selection) or any index beyond the three items falls to the default
				// branch and throws.
				switch (this.methodBox.SelectedIndex)
				{
					case 0: return CompMethod.Euler;
					case 1: return CompMethod.RungeKutta2;
					case 2: return CompMethod.RungeKutta4;
					
					default: throw new InvalidOperationException();
				}
			}
		}

		// Events
		void OnGenerate(Object sender, EventArgs e)
		{
			try
			{
				CompSystem system = SystemCompiler.CompileSystem(this.modelBox.Text, true);
				// Throws before generation when the domain has unresolved units, so the generator
				// only receives resolved domains.
				ToolForm.Verify(system.Domain);
				
				CodeCompileUnit unit = CompGenerator.Generate(system.Domain);
				
				CodeDomProvider codeProvider = new Microsoft.CSharp.CSharpCodeProvider();

				MemoryStream ostream = new MemoryStream();
				// Tab-indented writer over a StreamWriter on an in-memory stream, so the generated
				// source never touches the disk.
				TextWriter writer = new IndentedTextWriter(new StreamWriter(ostream), "\t");

				codeProvider.GenerateCodeFromCompileUnit(unit, writer, new CodeGeneratorOptions());
				// Flush pushes the buffered text into ostream, so its Length counts every
				// generated byte.
				writer.Flush();
				
				// The byte count is read before Close, because closing the writer also closes the
				// MemoryStream and Length throws on a closed stream.
				int nchars = (Int32) ostream.Length;
				writer.Close();
				// GetBuffer returns the whole internal array, which can be longer than the data,
				// so the new stream is limited to the first nchars bytes.
				ostream = new MemoryStream(ostream.GetBuffer(), 0, nchars);

				TextReader reader = new StreamReader(ostream);
				string text = reader.ReadToEnd();
				reader.Close();
				
				// The source appears in a separate modeless 800 by 600 window with a read-only
				// text box.
				Form form = new Form();
				TextBox tb = new TextBox();
				tb.Dock = DockStyle.Fill;
				tb.Text = text;
				tb.Multiline = true;
				tb.ReadOnly = true;
				tb.ScrollBars = ScrollBars.Both;
				
				form.ClientSize = new Size(800, 600);
				form.Controls.Add(tb);
				form.Show();
			}
			catch (SyntacticException se)
			{
				this.modelBox.Focus();
				// Selects one character at the error position, so the caret lands on the fault.
				this.modelBox.SelectionStart = se.Location.Position;
				this.modelBox.SelectionLength = 1;
				MessageBox.Show(se.Message, "Syntactic error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (Exception ex)
			{
				// Other failures show the message followed by the stack trace.
				MessageBox.Show(ex.Message + "\r\n\r\n" + ex.StackTrace, "Compilation error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		
		void OnDescribe(Object sender, EventArgs e)
		{
			try
			{
				// The StringWriter gathers the whole description; its text is copied into the text
				// box before the using block disposes it.
				using (TextWriter writer = new StringWriter())
				{
					CompSystem system = SystemCompiler.CompileSystem(this.modelBox.Text, true);
					
					// Unit descriptions come first, then a separator line and a blank line, then
					// the trace of the domain.
					CompSystemDescriptor.DescribeUnits(system, writer);
					writer.WriteLine("------------------------------");
					writer.WriteLine();
					CompSystemDescriptor.DescribeTrace(system.Domain, writer);
					
					Form form = new Form();
					TextBox tb = new TextBox();
					tb.Dock = DockStyle.Fill;
					tb.Text = writer.ToString();
					tb.Multiline = true;
					tb.ReadOnly = true;
					tb.ScrollBars = ScrollBars.Both;
					
					form.ClientSize = new Size(800, 600);
					form.Controls.Add(tb);
					form.Show();
				}
			}
			catch (SyntacticException se)
			{
				this.modelBox.Focus();
				this.modelBox.SelectionStart = se.Location.Position;
				this.modelBox.SelectionLength = 1;
				MessageBox.Show(se.Message, "Syntactic error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message + "\r\n\r\n" + ex.StackTrace, "Compilation error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		
		void OnRun(Object sender, EventArgs e)
		{
			try
			{
				CompSystem system = SystemCompiler.CompileSystem(this.modelBox.Text, true);
				ToolForm.Verify(system.Domain);
				
				// Resolution runs before the save dialog, so compile and resolve errors show
				// before the user picks a file.
				SimulationModel model = CompResolver.Resolve(system.Domain);
				
				if (this.runDlg.ShowDialog() == DialogResult.OK)
				{
					SimulationContext ctx = new SimulationContext();

					ctx.Method = GetMethod(this.methodBox.SelectedIndex);
					ctx.Randomness = GetRandomness(this.rndBox.SelectedIndex);

					// Encoding.UTF8 makes StreamWriter write a byte-order mark at the start of the
					// CSV.
					TextWriter writer = new StreamWriter(this.runDlg.OpenFile(), Encoding.UTF8);
					try
					{
						// The finally block closes the file even when the simulation throws; the
						// exception then reaches the catch blocks below.
						WritingIterator.Iterate(model.Simulate(ctx), writer);
					}
					finally
					{
						writer.Close();
					}
				}
			}
			catch (SyntacticException se)
			{
				this.modelBox.Focus();
				this.modelBox.SelectionStart = se.Location.Position;
				this.modelBox.SelectionLength = 1;
				MessageBox.Show(se.Message, "Syntactic error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (SimulationException sx)
			{
				MessageBox.Show(sx.Message, "Simulation error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (Exception ex)
			{
				// Unlike OnGenerate and OnDescribe, this path shows only the message, with no
				// stack trace.
				MessageBox.Show(ex.Message, "Compilation error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		
		void OnTest(Object sender, EventArgs e)
		{
			try
			{
				CompSystem system = SystemCompiler.CompileSystem(this.modelBox.Text, true);
				ToolForm.Verify(system.Domain);
				
				SimulationModel model = CompResolver.Resolve(system.Domain);
				
				SimulationContext ctx = new SimulationContext();
				
				ctx.Method = GetMethod(this.methodBox.SelectedIndex);
				ctx.Randomness = GetRandomness(this.rndBox.SelectedIndex);

				// Steps through the whole simulation without writing output, so a run can be
				// checked for simulation errors without choosing a file.
				IdleIterator.Iterate(model.Simulate(ctx));
			}
			catch (SyntacticException se)
			{
				this.modelBox.Focus();
				this.modelBox.SelectionStart = se.Location.Position;
				this.modelBox.SelectionLength = 1;
				MessageBox.Show(se.Message, "Syntactic error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (SimulationException sx)
			{
				MessageBox.Show(sx.Message, "Simulation error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Compilation error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		void OnLoad(Object sender, EventArgs e)
		{
			if (this.openDlg.ShowDialog() == DialogResult.OK)
			{
				// The chosen file replaces the whole editor content.
				TextReader reader = new StreamReader(this.openDlg.OpenFile());
				this.modelBox.Text = reader.ReadToEnd();
				reader.Close();
			}
		}
		
		void OnSave(Object sender, EventArgs e)
		{
			if (this.saveDlg.ShowDialog() == DialogResult.OK)
			{
				// StreamWriter's default encoding is UTF-8 without a byte-order mark.
				TextWriter writer = new StreamWriter(this.saveDlg.OpenFile());
				writer.Write(this.modelBox.Text);
				writer.Close();
			}
		}
		
		// ----------------------------------------
		
		static SimulationMethod GetMethod(int index)
		{
			// Same index mapping as the Method property, but to SimulationMethod, and it throws
			// ArgumentException for indices outside 0 to 2.
			switch(index)
			{
				case 0: return SimulationMethod.Euler;
				case 1: return SimulationMethod.RungeKutta2;
				case 2: return SimulationMethod.RungeKutta4;
				
				default: throw new ArgumentException();
			}
		}
		
		static SimulationRandomness GetRandomness(int index)
		{
			// Only index 0 gives Simple; any other index, including -1, gives Strong.
			return index == 0 ? SimulationRandomness.Simple : SimulationRandomness.Strong;
		}
		
		static void Verify(CompDomain domain)
		{
			// A resolved domain returns without error. Otherwise the first unresolved unit with a
			// nonzero Counter is reported by name, and if every unresolved unit has Counter zero a
			// general error is thrown.
			if (!domain.IsResolved)
			{
				foreach(CompUnit unit in domain.UnresolvedUnits)
				{
					if (unit.Counter != 0)
						throw new InvalidUnitException(unit, "Variable " + unit.GetFullName() + " cannot be resolved");
				}
				
				throw new InvalidOperationException("The model cannot be integrated...");
			}
		}

		// ---------------------------------------

		/// <summary>
		/// Application entry point.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			// Visual styles are enabled before any form is created so the controls pick them up.
			Application.EnableVisualStyles();
			Form form = new ToolForm();

			Application.Run(form);
		}
	}
}
