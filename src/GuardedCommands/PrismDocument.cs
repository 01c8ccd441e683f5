/*
 * Writes a guarded-command model as two PRISM texts, the model and its properties. Save builds
 * both strings before writing either, in UTF-8 without a byte order mark. The model text is made
 * of the header, then constants, then globals, then one module block per module in enumeration
 * order, then one rewards block per reward structure. Every expression goes through Format, which
 * wraps each binary operation in parentheses so the output does not depend on operator precedence.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Modest.Automaton;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.GuardedCommands
{
	/// <summary>
	/// A guarded-command model as PRISM model and properties files.
	/// </summary>
	sealed class PrismDocument : IDocument
	{
		readonly GuardedCommandsModel model;

		public PrismDocument(GuardedCommandsModel model)
		{
			this.model = model;
		}

		public string Name => model.OriginalDocument?.Name;

		/// <summary>
		/// Needs at least two streams: the model text goes to the first, and the properties, one
		/// per line, go to the second.
		/// </summary>
		public bool Save(Stream[] streams, string[] names, OperationState operationState, IErrorHandler errors)
		{
			string text = ModelText(model.Model);
			string properties = string.Concat(model.Model.Properties.Select(p => PropertyText(p) + "\n"));
			var encoding = new UTF8Encoding(false);
			streams[0].Write(encoding.GetBytes(text));
			streams[0].Flush();
			streams[1].Write(encoding.GetBytes(properties));
			streams[1].Flush();
			operationState.MarkCompleted();
			return true;
		}

		static string ModelText(Model m)
		{
			// The header keyword follows the model type, which the conversion sets to MDP when
			// nothing timed was found.
			var w = new StringBuilder(m.Type == ModelType.PTA ? "pta\n\n" : "mdp\n\n");
			foreach (var c in m.Constants)
				w.Append("const " + TypeName(c.Type) + " " + c.Name + (c.Value == null ? "" : " = " + Format(c.Value)) + ";\n");
			if (m.Constants.Length > 0)
				w.Append('\n');
			for (int i = 0; i < m.GlobalVariables.Length; i++)
				w.Append("global " + Declaration(m.GlobalVariables[i], m.InitialValues[i]) + "\n");
			if (m.GlobalVariables.Length > 0)
				w.Append('\n');
			foreach (var module in m.ModuleComposition)
			{
				w.Append("module " + module.Name + "\n");
				for (int i = 0; i < module.Variables.Length; i++)
					w.Append("\t" + Declaration(module.Variables[i], module.InitialValues[i]) + "\n");
				// Invariants are written only for PTAs, and are skipped when they are literally
				// true, as for a module whose automaton had none.
				if (m.Type == ModelType.PTA && !(module.Invariant is BooleanValue { Value: true }))
					w.Append("\tinvariant\n\t\t" + Format(module.Invariant) + "\n\tendinvariant\n");
				foreach (var c in module.Commands)
					w.Append("\t" + Label(c.Label) + " " + Format(c.Guard) + " -> " + Updates(c.Updates) + ";\n");
				w.Append("endmodule\n\n");
			}
			// Each reward item reads [label] guard : value;, with silent labels written as [].
			foreach (var r in m.Rewards)
				w.Append("rewards \"" + r.Name + "\"\n" + string.Concat(r.Rewards.Select(t => "\t" + Label(t.Label) + " " + Format(t.Guard) + " : " + Format(t.Value) + ";\n")) + "endrewards\n\n");
			return w.ToString();
		}

		/// <summary>
		/// An empty update list becomes the no-op true, and a single update with literal
		/// probability 1 drops its prefix. Otherwise the updates are joined, for example 0.5:(x'=1)
		/// + 0.5:true.
		/// </summary>
		static string Updates(Update[] updates)
		{
			if (updates.Length == 0)
				return "true";
			if (updates.Length == 1 && updates[0].Probability is NumericValue { Value: 1 })
				return Assignments(updates[0].Assignments);
			return string.Join(" + ", updates.Select(u => Format(u.Probability) + ":" + Assignments(u.Assignments)));
		}

		static string Assignments(Assignment[] assignments) =>
			assignments.Length == 0 ? "true" : string.Join("&", assignments.Select(a => "(" + a.Target.Name + "'=" + Format(a.Value) + ")"));

		static string Label(EdgeLabel label) => label == null || label.IsSilent ? "[]" : "[" + label.Name + "]";

		/// <summary>
		/// Reward-bounded properties become R{"name"}max=? or min, and the others become Pmax=? or
		/// Pmin=?, both asking to eventually reach the goal: "p": Pmax=? [ F goal ];.
		/// </summary>
		static string PropertyText(Property p) => "\"" + p.Name + "\": " + ((p.PropertyClass & PropertyClass.RewardBounded) != 0 ? "R{\"" + p.Reward?.Name + "\"}" : "P")
			+ (p.Maximum ? "max" : "min") + "=? [ F " + Format(p.PropertyExpression) + " ];";

		static string TypeName(VariableType type) => type switch
		{
			IntType => "int",
			BoolType => "bool",
			RealType => "double",
			_ => throw new NotSupportedException("Unsupported type " + type + ".")
		};

		static string Declaration(VariableSymbol v, Expression initial)
		{
			// A clock gets no init clause, so its initial value is not written.
			if (v.IsClock)
				return v.Name + " : clock;";
			// An int with both bounds becomes a range such as [0..5]; an int missing a bound is
			// written as plain int.
			var type = v.Type is IntType t && t.LowerBound != null && t.UpperBound != null ? "[" + Format(t.LowerBound) + ".." + Format(t.UpperBound) + "]" : TypeName(v.Type);
			return v.Name + " : " + type + (initial == null ? "" : " init " + Format(initial)) + ";";
		}

		/// <summary>
		/// Negative literals are wrapped, so -2 prints as (-2). A null expression, such as an
		/// absent guard, prints true. Numbers use the invariant culture, so the decimal separator
		/// is a dot.
		/// </summary>
		static string Format(Expression e) => e switch
		{
			NumericValue n => n.Value < 0 ? "(" + n.Value.ToString(CultureInfo.InvariantCulture) + ")" : n.Value.ToString(CultureInfo.InvariantCulture),
			null => "true",
			BooleanValue b => b.Value ? "true" : "false",
			VariableReference r => r.Symbol.Name,
			UnaryExpression u => u.Operator + "(" + Format(u.Operand) + ")",
			BinaryExpression b => "(" + Format(b.Left) + b.Operator + Format(b.Right) + ")",
			_ => throw new NotSupportedException("Unsupported expression " + e + ".")
		};
	}
}
