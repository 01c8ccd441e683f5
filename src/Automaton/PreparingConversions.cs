/*
 * Conversions that prepare a network: ExperimentsConversion yields one model per experiment, with
 * its values given to open constants. InlineConstantsConversion substitutes defined constants and
 * folds operators over literals. LocaliseVariablesConversion moves globals written by a single
 * automaton, and every clock, into an owning automaton. PrismNamesConversion suffixes identifiers
 * found in its keyword set. Each builds a new network through With or Map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Modest.Expressions;
using Modest.Modularity;
using static Modest.Automaton.NetworkRewriting;

namespace Modest.Automaton
{
	/// <summary>
	/// The experiments whose values the open constants get.
	/// </summary>
	public sealed class ExperimentParameters : ParameterObject
	{
		/// <summary>The experiments; null or empty leaves the model unchanged.</summary>
		public IExperiment[] Experiments { get; set; }

		/// <summary>Copies the experiments.</summary>
		public override void Load(IParameterObject parameters) => Experiments = (parameters as ExperimentParameters)?.Experiments;
		/// <summary>A copy.</summary>
		public override object Clone() => new ExperimentParameters { Experiments = Experiments };
	}

	/// <summary>
	/// One model per experiment: its values given to the open constants, the experiment added to the tags.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class ExperimentsConversion : NetworkConversion<ExperimentParameters>
	{
		/// <summary>Creates the conversion.</summary>
		public ExperimentsConversion() : base("{EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278}", "Apply experiments") { }

		protected override IEnumerable<IModel> Convert(ExperimentParameters parameters, NSHAModel model, ComponentErrorHandler error)
		{
			var experiments = parameters.Experiments;
			// Without experiments, the model passes through as the only result.
			if (experiments == null || experiments.Length == 0)
				return new[] { model };
			var n = model.AutomataNetwork;
			// Constants that already have a value, or that the experiment does not name, stay as
			// they are. A bool value becomes a BooleanValue and any other value a double literal.
			// Appending the experiment to the tags tells the results apart.
			return experiments.Select(x => model.With(n.With(constants: n.Constants.Select(c => c.Value != null || !x.Parameters.Contains(c.Name) ? c
				: new Constant(c.Symbol, x[c.Name].Value is bool b ? new BooleanValue(b, c.Symbol.Location) : new NumericValue(System.Convert.ToDouble(x[c.Name].Value), c.Symbol.Location))).ToArray()),
				model.Tags.Append(x)));
		}
	}

	/// <summary>
	/// Replaces references to constants with values by the values and folds constant sub-expressions.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class InlineConstantsConversion : NetworkConversion
	{
		/// <summary>Creates the conversion.</summary>
		public InlineConstantsConversion() : base("{420D1820-C184-4B9C-AD1C-FE9345479D28}", "Inline constants") { }

		protected override AutomataNetwork Convert(AutomataNetwork n, ComponentErrorHandler error)
		{
			var definitions = n.Constants.Where(c => c.Value != null).ToDictionary(c => c.Symbol, c => c.Value);
			var values = new Dictionary<VariableSymbol, Expression>();
			Expression Inline(Expression x)
			{
				if (x is VariableReference r && definitions.TryGetValue(r.Symbol, out var definition))
				{
					// Results are cached per constant, so each definition is expanded only once.
					if (!values.TryGetValue(r.Symbol, out var value))
					{
						// Storing the reference first means a definition that refers back to its
						// own constant stops at that reference instead of recursing without end.
						values[r.Symbol] = x;
						values[r.Symbol] = value = definition.Replace(Inline);
					}
					return value;
				}
				// Other nodes go through FoldNode, which replaces an operator over literals by its
				// value.
				return FoldNode(x);
			}
			// Map applies Inline to every expression, including constant definitions and
			// non-numeric bounds of int types.
			return n.Map(s => s, Inline);
		}
	}

	/// <summary>
	/// Moves a global variable that one automaton assigns, and every clock, into that automaton.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class LocaliseVariablesConversion : NetworkConversion
	{
		/// <summary>Creates the conversion.</summary>
		public LocaliseVariablesConversion() : base("{938E85C2-166C-4F42-BD1A-AF9B3F6608FC}", "Localise variables") { }

		protected override AutomataNetwork Convert(AutomataNetwork n, ComponentErrorHandler error)
		{
			var automata = n.AutomataComposition.ToArray();
			var owners = new Automaton[n.GlobalVariables.Length];
			var failed = false;
			for (int i = 0; i < owners.Length; i++)
			{
				var v = n.GlobalVariables[i];
				// The writers are the automata with an assignment to the variable in any branch.
				var writers = automata.Where(a => a.Edges.Any(e => e.Branches.Any(b => b.Assignments.Any(x => x.Target == v)))).ToArray();
				if (v.IsClock && writers.Length > 1)
				{
					Fail(error, "Clock " + v.Name + " is reset by more than one automaton (" + string.Join(", ", writers.Select(a => a.Name)) + ").", v.Location);
					failed = true;
				}
				// The owner is the single writer. A clock with no writer goes to the first
				// automaton whose expressions refer to it, or else the first automaton. A
				// non-clock with zero or several writers gets null and stays global.
				owners[i] = writers.Length == 1 ? writers[0] : !v.IsClock ? null
					: automata.FirstOrDefault(a => a.Expressions().Any(e => e.Refers(s => s == v))) ?? automata[0];
			}
			if (failed)
				return null;
			var stay = Enumerable.Range(0, owners.Length).Where(i => owners[i] == null).ToArray();
			return n.With(automata.Select(a =>
			{
				var moved = Enumerable.Range(0, owners.Length).Where(i => owners[i] == a).ToArray();
				// Moved variables and their initial values are appended together, so the two
				// arrays stay aligned.
				return new Automaton(a.Name, a.Locations, a.InitialLocation, a.Variables.Concat(moved.Select(i => n.GlobalVariables[i])).ToArray(),
					a.InitialValues.Concat(moved.Select(i => n.InitialValues[i])).ToArray(), a.Edges);
			}), globals: stay.Select(i => n.GlobalVariables[i]).ToArray(), initialValues: stay.Select(i => n.InitialValues[i]).ToArray());
		}
	}

	/// <summary>
	/// Appends "_" to every identifier that is a PRISM keyword.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class PrismNamesConversion : NetworkConversion
	{
		static readonly HashSet<string> keywords = new HashSet<string>(("A bool clock const ctmc C double dtmc E endinit endinvariant endmodule endrewards endsystem false formula " +
			"filter func F global G init invariant I int label max min mdp module X nondeterministic Pmax Pmin P probabilistic prob pta rate rewards Rmax Rmin R S " +
			"stochastic system true U W").Split(' '));

		/// <summary>Creates the conversion.</summary>
		public PrismNamesConversion() : base("{10D9051D-FA26-468F-B138-60F26C729037}", "Rename PRISM keywords") { }

		static string Rename(string name) => keywords.Contains(name) ? name + "_" : name;

		/// <summary>
		/// Keyword symbols are rebuilt under the new name, and Rename also applies to automaton and
		/// visible label names, so an action named module becomes module_.
		/// </summary>
		protected override AutomataNetwork Convert(AutomataNetwork n, ComponentErrorHandler error)
			=> n.Map(s => keywords.Contains(s.Name) ? new VariableSymbol(Rename(s.Name), s.Type, s.Tag, s.Location) : s, name: Rename);
	}
}
