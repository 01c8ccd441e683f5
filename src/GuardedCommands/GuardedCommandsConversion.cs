/*
 * Converts an automata network into a guarded-command model. Each automaton becomes a module built
 * from its initial location's invariant and its edges. Each transient variable, global or local,
 * becomes a reward structure whose items are the edges that assign it. Relabel runs first and
 * produces one edge-to-label map that both the modules and the reward items read, because a reward
 * item names only a label and a guard. Map then rebuilds the parallel composition with modules in
 * place of automata, and the model type falls back to MDP when neither a clock nor a global-time
 * property is found.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Modest.Automaton;
using Modest.Expressions;
using Modest.Graphs;
using Modest.Modularity;

namespace Modest.GuardedCommands
{
	/// <summary>
	/// Parameters of the conversion to guarded commands.
	/// </summary>
	public sealed class GuardedCommandsParameters : ParameterObject
	{
		/// <summary>The type of the model made; a model without clocks and without properties on global time is always an MDP.</summary>
		public ModelType ModelType { get; set; } = ModelType.PTA;

		/// <inheritdoc/>
		public override void Load(IParameterObject parameters) => ModelType = ((GuardedCommandsParameters)parameters).ModelType;

		/// <inheritdoc/>
		public override object Clone() => new GuardedCommandsParameters { ModelType = ModelType };
	}

	/// <summary>
	/// Turns a network with one location per automaton into a guarded-command model; transient variables become reward structures.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class GuardedCommandsConversion : ModelConversion<NSHAModel, GuardedCommandsParameters>
	{
		/// <inheritdoc/>
		public override Guid Id => new Guid("{BEB903AA-B2DE-46FD-A4A6-E5CB8555449E}");
		/// <inheritdoc/>
		public override string Name => "Conversion to guarded commands";
		/// <inheritdoc/>
		public override Guid SourceFormalism => new Guid("628230BA-EEC7-4C5B-A94B-BA05B96A854A");
		/// <inheritdoc/>
		public override Guid TargetFormalism => new Guid("EA4793C4-690D-46D1-8329-6E4D65065C24");
		/// <inheritdoc/>
		public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters) => Enumerable.Empty<Guid>();
		/// <inheritdoc/>
		public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters) => Enumerable.Empty<Guid>();

		/// <inheritdoc/>
		protected override IModel[] Convert(GuardedCommandsParameters parameters, NSHAModel model, OperationState operationState, IErrorHandler errors)
		{
			var network = model.AutomataNetwork;
			// Enumerating the composition yields its automata; this one array feeds transients,
			// labels, rewards and modules.
			var automata = network.AutomataComposition.ToArray();
			// Transients come from the globals and from every automaton's locals; they become
			// rewards here, and ToModule drops them from module state and updates.
			var transients = Declared(network.GlobalVariables, network.InitialValues).Concat(automata.SelectMany(a => Declared(a.Variables, a.InitialValues)))
				.Where(v => v.Variable.Tag == VariableSymbolTag.TransientVariable).ToArray();
			// Relabelling happens only when some reward exists, so a model without transients
			// keeps its original labels.
			var label = Relabel(automata, transients.Length > 0);
			// One reward structure per transient, named after it, with one item per edge where
			// some branch assigns it. For example, an edge with branches 0.5 {= r = 2 =} and 0.5
			// leaving r alone (initial 0) yields an item of value 1.
			var rewards = transients.Select(t => new RewardStructure(t.Variable.Name, automata.SelectMany(a => a.Edges)
				.Where(e => e.Branches.Any(b => b.Assignments.Any(x => x.Target == t.Variable)))
				.Select(e => new TransitionReward(label[e], e.Guard, Expected(e, t.Variable, t.Initial))).ToArray())).ToArray();
			// Distinct keeps ToDictionary from throwing if one automaton object appears more than
			// once in the composition.
			var modules = automata.Distinct().ToDictionary(a => a, a => ToModule(a, label));
			var globals = Declared(network.GlobalVariables, network.InitialValues).Where(v => v.Variable.Tag != VariableSymbolTag.TransientVariable).ToArray();
			// Clocks are looked for in non-transient globals and module locals; a property needing
			// global time also keeps the chosen type, otherwise the result is an MDP whatever the
			// parameter says.
			bool clocks = globals.Select(v => v.Variable).Concat(modules.Values.SelectMany(m => m.Variables)).Any(v => v.IsClock) || network.Properties.Any(p => p.NeedsGlobalTime);
			var result = new Model(clocks ? parameters.ModelType : ModelType.MDP, Map(network.AutomataComposition, a => modules[a]), network.EdgeLabels, network.Constants,
				globals.Select(v => v.Variable).ToArray(), globals.Select(v => v.Initial).ToArray(), network.CustomTypes, network.GlobalFunctions, rewards, network.Properties);
			operationState.MarkCompleted();
			// The result has no source location of its own; document, restrictions and tags pass
			// through from the input model.
			return new IModel[] { new GuardedCommandsModel(result, null, model.OriginalDocument, model.Restrictions, model.Tags) };
		}

		/// <summary>
		/// Zip pairs variables and initial values by position and stops at the shorter array.
		/// </summary>
		static IEnumerable<(VariableSymbol Variable, Expression Initial)> Declared(VariableSymbol[] variables, Expression[] initialValues) =>
			variables.Zip(initialValues, (v, i) => (v, i));

		/// <summary>
		/// Each edge's label, so that a reward item matches its own edge alone: with rewards, edges of one automaton that share a label
		/// no other automaton uses and may be enabled together each get a new label.
		/// </summary>
		static Dictionary<Edge, EdgeLabel> Relabel(Automaton.Automaton[] automata, bool rewards)
		{
			// Every existing label name is reserved, and used.Add also records each fresh name, so
			// new names collide neither with old ones nor with each other.
			var used = automata.SelectMany(a => a.Edges).Select(e => e.Label.Name).ToHashSet();
			var labels = new Dictionary<Edge, EdgeLabel>();
			// An edge is renamed when rewards exist, its label is silent or used by no other
			// automaton, and another edge of the same automaton carries that label with a guard
			// not proven exclusive. The first free suffix wins, so two overlapping edges labelled
			// a become a_1 and a_2 if both names are free.
			foreach (var a in automata)
				foreach (var e in a.Edges)
					labels[e] = rewards && (e.Label.IsSilent || !automata.Any(o => o != a && o.Edges.Any(f => f.Label.Equals(e.Label))))
						&& a.Edges.Any(f => f != e && f.Label.Equals(e.Label) && !Exclusive(e.Guard, f.Guard))
						? new EdgeLabel(Enumerable.Range(1, int.MaxValue).Select(k => e.Label.Name + "_" + k).First(used.Add)) : e.Label;
			return labels;
		}

		/// <summary>Whether the guards fix one variable to different values.</summary>
		static bool Exclusive(Expression a, Expression b) => Fixed(a).Any(x => Fixed(b).Any(y => x.Variable == y.Variable && x.Value != y.Value));

		/// <summary>
		/// Only var == number facts inside a tree of conjunctions are collected. Guards such as 0
		/// == s, s == 0 || s == 1 or s &lt; 2 yield nothing, so Exclusive answers false and the
		/// edges count as overlapping.
		/// </summary>
		static IEnumerable<(VariableSymbol Variable, double Value)> Fixed(Expression guard) => guard switch
		{
			BooleanAnd and => Fixed(and.Left).Concat(Fixed(and.Right)),
			Equal { Left: VariableReference r, Right: NumericValue v } => new[] { (r.Symbol, v.Value) },
			_ => Enumerable.Empty<(VariableSymbol, double)>()
		};

		/// <summary>
		/// Only the initial location's invariant is kept and edge targets are not carried over, so
		/// the automaton is read as having that one location. A missing invariant becomes literal
		/// true, which the PRISM writer omits.
		/// </summary>
		static Module ToModule(Automaton.Automaton automaton, Dictionary<Edge, EdgeLabel> label)
		{
			var state = Declared(automaton.Variables, automaton.InitialValues).Where(v => v.Variable.Tag != VariableSymbolTag.TransientVariable).ToArray();
			// Each edge becomes one command under its possibly renamed label; transient
			// assignments are dropped from updates because their values live in the reward items.
			var commands = automaton.Edges.Select(e => new Command(label[e], e.Guard, e.Branches.Select(b => new Update(b.Probability,
				b.Assignments.Where(x => x.Target.Tag != VariableSymbolTag.TransientVariable).ToArray())).ToArray())).ToArray();
			var invariant = automaton.InitialLocation.Invariant ?? new BooleanValue(true, null);
			return new Module(automaton.Name, commands, state.Select(v => v.Variable).ToArray(), state.Select(v => v.Initial).ToArray(), invariant);
		}

		/// <summary>The expected value assigned to a transient variable by an edge; branches not assigning it give its initial value.</summary>
		static Expression Expected(Edge edge, VariableSymbol variable, Expression initial)
		{
			// A branch that leaves the variable alone contributes its initial value; terms whose
			// value is a literal 0 are dropped since they add nothing.
			var terms = edge.Branches.Select(b => (P: b.Probability, V: b.Assignments.FirstOrDefault(x => x.Target == variable)?.Value ?? initial))
				.Where(t => !(t.V is NumericValue n && n.Value == 0)).ToArray();
			// All is true on an empty list, so an edge with every term dropped yields 0 instead of
			// reaching Aggregate. Example: branches 0.3 assigning 5 and 0.7 unassigned with
			// initial 0 give 0.3 · 5 = 1.5.
			if (terms.All(t => t.P is NumericValue && t.V is NumericValue))
				return new NumericValue(terms.Sum(t => ((NumericValue)t.P).Value * ((NumericValue)t.V).Value), edge.Guard?.Location);
			// Any symbolic probability or value keeps the whole sum symbolic, folded left as p1*v1
			// + p2*v2 + ….
			return terms.Select(t => (Expression)new Multiplication(t.P, t.V, t.V.Location)).Aggregate((l, r) => new Addition(l, r, l.Location));
		}

		/// <summary>
		/// Rebuilds the tree node for node, keeping each parallel node's synchronised labels; any
		/// other composition kind throws.
		/// </summary>
		static Composition<Module, EdgeLabel> Map(Composition<Automaton.Automaton, EdgeLabel> composition, Func<Automaton.Automaton, Module> module) => composition switch
		{
			LeafComponent<Automaton.Automaton, EdgeLabel> leaf => new LeafComponent<Module, EdgeLabel>(module(leaf.Component)),
			ParallelComposition<Automaton.Automaton, EdgeLabel> parallel => new ParallelComposition<Module, EdgeLabel>(Map(parallel.Left, module), Map(parallel.Right, module), parallel.Synchronised),
			_ => throw new NotSupportedException("Unsupported composition " + composition.GetType().Name + ".")
		};
	}
}
