/*
 * Recursive-descent parser for statements of the forms "name = expr;", "init name = expr;" and
 * "name' = expr;". Whitespace is skipped before each token, and pos is the one cursor that all
 * methods share. Expressions put + and - above * and /, both left-associative, above factors.
 * Factors are unary minus, parentheses, numbers, variables, and calls bound to System.Math methods
 * with double parameters, or random() with no method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

using MapSim.Syntacsis.Utils;

namespace MapSim.Syntacsis
{
	public class SyntacticException : Exception
	{
		public Location Location;

		public SyntacticException(string message, Location location) : base(message)
		{
			this.Location = location;
		}
	}

	public enum StatementKind { Expression, Initial, Derivative }

	public class Statement
	{
		public StatementKind Kind;
		public string Name;
		public Expression Expression;
	}

	/// <summary>
	/// Kind is 'n' for a number, 'v' a variable, 'f' a function call (Method null for random()),
	/// '~' a negation, or the operator of a binary expression.
	/// </summary>
	public class Expression
	{
		public char Kind;
		public double Value;
		public string Name;
		public Expression[] Args = new Expression[0];
		public MethodInfo Method;
		// Index of the unit that a variable names, bound by the compiler.
		public int Index;

		/// <summary>
		/// Preorder walk: (2 * x) + w yields +, *, 2, x, w.
		/// </summary>
		public IEnumerable<Expression> GetNodes()
		{
			yield return this;
			foreach (Expression arg in this.Args)
				foreach (Expression node in arg.GetNodes())
					yield return node;
		}

		public override string ToString()
		{
			switch (this.Kind)
			{
				case 'n': return this.Value.ToString("R", CultureInfo.InvariantCulture);
				case 'v': return this.Name;
				// The cast makes Join format each argument through its own ToString.
				case 'f': return this.Name + "(" + String.Join(", ", (object[]) this.Args) + ")";
				case '~': return "-" + this.Args[0];
				default: return "(" + this.Args[0] + " " + this.Kind + " " + this.Args[1] + ")";
			}
		}
	}

	public class Parser
	{
		string text;
		int pos;

		public static List<Statement> Parse(string text)
		{
			Parser parser = new Parser();
			parser.text = text;
			List<Statement> statements = new List<Statement>();
			// Skip stops at the first non-whitespace character, so blank text yields no
			// statements.
			while (parser.Skip() < text.Length)
				statements.Add(parser.ParseStatement());
			return statements;
		}

		int Skip()
		{
			while (this.pos < this.text.Length && Char.IsWhiteSpace(this.text[this.pos]))
				this.pos++;
			return this.pos;
		}

		char Peek()
		{
			// '\0' stands for the end of text.
			return this.Skip() < this.text.Length ? this.text[this.pos] : '\0';
		}

		bool Accept(char c)
		{
			if (this.Peek() != c)
				return false;
			this.pos++;
			return true;
		}

		void Expect(char c)
		{
			if (!this.Accept(c))
				throw this.Error("'" + c + "'");
		}

		SyntacticException Error(string expected)
		{
			string found = this.Peek() == '\0' ? "end of text" : "character '" + this.Peek() + "'";
			// The location is pos after whitespace. In "x = 1\r\ny = 2;" the missing ';' is
			// reported at 7, the 'y'.
			return new SyntacticException("Unexpected " + found + ", " + expected + " expected", new Location(this.pos));
		}

		string Match(string pattern)
		{
			// \G anchors the match at the skip position. A failed match has length 0, so pos stays
			// put.
			Match match = new Regex(@"\G" + pattern).Match(this.text, this.Skip());
			this.pos += match.Length;
			return match.Success ? match.Value : null;
		}

		string ParseName()
		{
			string name = this.Match(@"[\p{L}_]\w*");
			if (name == null)
				throw this.Error("name");
			return name;
		}

		Statement ParseStatement()
		{
			Statement statement = new Statement();
			statement.Name = this.ParseName();
			// A leading "init" marks an initial-value statement, and the unit's name follows it.
			if (statement.Name == "init")
			{
				statement.Kind = StatementKind.Initial;
				statement.Name = this.ParseName();
			}
			else if (this.Accept('\''))
				statement.Kind = StatementKind.Derivative;
			this.Expect('=');
			statement.Expression = this.ParseBinary("+-");
			this.Expect(';');
			return statement;
		}

		Expression ParseBinary(string operators)
		{
			Func<Expression> operand = () => operators == "+-" ? this.ParseBinary("*/") : this.ParseFactor();
			Expression e = operand();
			while (operators.IndexOf(this.Peek()) >= 0)
				e = new Expression { Kind = this.text[this.pos++], Args = new[] { e, operand() } };
			return e;
		}

		Expression ParseFactor()
		{
			// Unary minus takes one factor, so -x * y parses as (-x) * y.
			if (this.Accept('-'))
				return new Expression { Kind = '~', Args = new[] { this.ParseFactor() } };
			if (this.Accept('('))
			{
				Expression e = this.ParseBinary("+-");
				this.Expect(')');
				return e;
			}
			// Numbers are unsigned and may end in "." or take an exponent; signs come from unary
			// minus.
			string number = this.Match(@"\d+(\.\d*)?([eE][-+]?\d+)?");
			if (number != null)
				return new Expression { Kind = 'n', Value = Double.Parse(number, CultureInfo.InvariantCulture) };
			// The start is kept so an unknown function is reported at its name, for example 4 in
			// "x = foo(1);".
			int start = this.Skip();
			string name = this.ParseName();
			if (!this.Accept('('))
				return new Expression { Kind = 'v', Name = name };
			List<Expression> args = new List<Expression>();
			if (!this.Accept(')'))
			{
				do
					args.Add(this.ParseBinary("+-"));
				while (this.Accept(','));
				this.Expect(')');
			}
			Expression f = new Expression { Kind = 'f', Name = name, Args = args.ToArray() };
			if (name != "random" || args.Count > 0)
			{
				// The first letter is capitalized, so sqrt looks up Math.Sqrt with one double
				// parameter. The argument count must match an overload, and random with arguments
				// is also looked up here.
				f.Method = typeof(Math).GetMethod(Char.ToUpper(name[0]) + name.Substring(1), Array.ConvertAll(f.Args, a => typeof(double)));
				if (f.Method == null)
					throw new SyntacticException("Unknown function " + name + " of " + args.Count + " arguments", new Location(start));
			}
			return f;
		}
	}
}
