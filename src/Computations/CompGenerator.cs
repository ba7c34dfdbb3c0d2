/*
 * Builds a CodeDOM compile unit holding a class Model in namespace MapSim.Generated that mirrors a
 * domain. The class gets a shared Random field, one public double field per unit, and a "_d" field
 * for each unit with a derivative. Initialize assigns each traced unit's definition in trace
 * order. Evaluate recomputes the traced units that have no derivative, except unit 0 (time), and
 * then assigns every derivative. Convert translates expressions recursively and reads each
 * variable as a field of this.
 */
using System;
using System.CodeDom;

using MapSim.Syntacsis;

namespace MapSim.Computations
{
	public static class CompGenerator
	{
		public static CodeCompileUnit Generate(CompDomain domain)
		{
			CodeTypeDeclaration type = new CodeTypeDeclaration("Model");
			type.Members.Add(new CodeMemberField(typeof(Random), "random") { InitExpression = new CodeObjectCreateExpression(typeof(Random)) });
			CodeMemberMethod initialize = new CodeMemberMethod { Name = "Initialize", Attributes = MemberAttributes.Public };
			CodeMemberMethod evaluate = new CodeMemberMethod { Name = "Evaluate", Attributes = MemberAttributes.Public };
			CodeStatementCollection derivatives = new CodeStatementCollection();
			// Fields follow Units order, but derivative assignments are only collected here so
			// they can be appended after all the Evaluate assignments.
			foreach (CompUnit unit in domain.Units)
			{
				type.Members.Add(new CodeMemberField(typeof(double), unit.Name) { Attributes = MemberAttributes.Public });
				if (unit.Derivative != null)
				{
					type.Members.Add(new CodeMemberField(typeof(double), unit.Name + "_d") { Attributes = MemberAttributes.Public });
					derivatives.Add(new CodeAssignStatement(CompGenerator.Field(unit.Name + "_d"), CompGenerator.Convert(unit.Derivative)));
				}
			}
			foreach (CompUnit unit in domain.Trace)
			{
				CodeAssignStatement statement = new CodeAssignStatement(CompGenerator.Field(unit.Name), CompGenerator.Convert(unit.Definition));
				initialize.Statements.Add(statement);
				// Index 0 is time, which the caller sets before Evaluate. States are left out so
				// their integrated values are not reset to their initial values. The same
				// statement object goes into both methods.
				if (unit.Derivative == null && unit.Index != 0)
					evaluate.Statements.Add(statement);
			}
			// Derivatives come last so they read the values just recomputed above.
			evaluate.Statements.AddRange(derivatives);
			type.Members.Add(initialize);
			type.Members.Add(evaluate);
			CodeNamespace ns = new CodeNamespace("MapSim.Generated");
			ns.Types.Add(type);
			CodeCompileUnit compileUnit = new CodeCompileUnit();
			compileUnit.Namespaces.Add(ns);
			return compileUnit;
		}

		static CodeExpression Field(string name)
		{
			return new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), name);
		}

		static CodeExpression Convert(Expression e)
		{
			switch (e.Kind)
			{
				case 'n': return new CodePrimitiveExpression(e.Value);
				case 'v': return CompGenerator.Field(e.Name);
				// Negation is emitted as 0.0 minus the operand.
				case '~': return new CodeBinaryOperatorExpression(new CodePrimitiveExpression(0.0), CodeBinaryOperatorType.Subtract, CompGenerator.Convert(e.Args[0]));
				case 'f':
					if (e.Method == null)
						return new CodeMethodInvokeExpression(CompGenerator.Field("random"), "NextDouble");
					return new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(Math)), e.Method.Name, Array.ConvertAll(e.Args, CompGenerator.Convert));
				default:
					CodeBinaryOperatorType[] operators = { CodeBinaryOperatorType.Add, CodeBinaryOperatorType.Subtract, CodeBinaryOperatorType.Multiply, CodeBinaryOperatorType.Divide };
					return new CodeBinaryOperatorExpression(CompGenerator.Convert(e.Args[0]), operators["+-*/".IndexOf(e.Kind)], CompGenerator.Convert(e.Args[1]));
			}
		}
	}
}
