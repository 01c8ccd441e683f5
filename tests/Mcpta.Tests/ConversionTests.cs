/*
 * Builds small automata networks in code over two globals, a real clock c and an int x in 0..5,
 * and runs chains of transformations chosen by id through a TransformationGraph. RunAll loads the
 * plugin assembly, takes the graph's default parameters, optionally sets the experiment list,
 * executes, and returns the resulting models with the collected error messages; Run is the
 * single-model form. The tests check digital clocks, flattening, moving globals into automata, and
 * experiments with constant inlining and renaming. They do this through the resulting types,
 * guards, probabilities and names, or through a null model and its error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Modest.Automaton;
using Modest.Expressions;
using Modest.Modularity;
using static Modest.Automaton.NetworkRewriting;

namespace Modest.Tests
{
	using Automaton = Modest.Automaton.Automaton;

	public class ConversionTests
	{
		/// <summary>
		/// Transformation ids as Guid strings; RunAll turns them into Guids, and Experiments also
		/// selects the parameter object that receives the experiment list.
		/// </summary>
		const string Localise = "938E85C2-166C-4F42-BD1A-AF9B3F6608FC", Flatten = "44BFD4AE-505E-4C93-AB6C-F74C6301C1E7",
			Encode = "9DC5DBF0-56BD-4F2E-B765-1BF3B2E25C2E", Digital = "874497E4-F535-4EA1-B13E-54B5E59C3F22",
			Experiments = "EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278", Inline = "420D1820-C184-4B9C-AD1C-FE9345479D28", Names = "10D9051D-FA26-468F-B138-60F26C729037";

		/// <summary>
		/// Keeps only the message text, dropping code, severity and location, so tests can match
		/// substrings of the errors.
		/// </summary>
		sealed class Errors : IErrorHandler
		{
			public readonly List<string> Messages = new List<string>();
			public ComponentErrorHandler GetComponentErrorHandler(Guid id) => (code, message, severity, location) => Messages.Add(message);
			public LocationErrorHandler GetLocationErrorHandler(ILocation location, Guid id) => (code, message, severity) => Messages.Add(message);
		}

		static readonly VariableSymbol c = new VariableSymbol("c", RealType.Instance, VariableSymbolTag.GlobalVariable, null);
		static readonly VariableSymbol x = new VariableSymbol("x", new IntType(Num(0), Num(5)), VariableSymbolTag.GlobalVariable, null);

		/// <summary>
		/// Composes the given automata with the NetworkRewriting helpers and declares c and x, in
		/// that order, both starting at 0, with no constants.
		/// </summary>
		static NSHAModel Model(Property[] properties, params Automaton[] automata) => new NSHAModel(new AutomataNetwork(Compose(automata), Labels(automata).ToArray(),
			new Constant[0], new[] { c, x }, new Expression[] { Num(0), Num(0) }, new object[0], new object[0], properties, null), null, null, null);

		/// <summary>
		/// The first location is initial and the automaton has no local variables.
		/// </summary>
		static Automaton Aut(string name, Location[] locations, params Edge[] edges) => new Automaton(name, locations, locations[0], new VariableSymbol[0], new Expression[0], edges);

		/// <summary>
		/// A null guard becomes the literal true.
		/// </summary>
		static Edge Edge(Location source, string label, Expression guard, params Branch[] branches) => new Edge(source, new EdgeLabel(label), guard ?? new BooleanValue(true, null), branches);

		static Branch Br(double p, Location target, params Assignment[] assignments) => new Branch(Num(p), assignments, target);

		static Assignment Reset(VariableSymbol v) => new Assignment(v, Num(0));

		/// <summary>
		/// The plugin is loaded before the graph is built so the ids resolve to registered
		/// transformations; a null result from Execute gives null models, which Run passes on.
		/// </summary>
		static (NSHAModel[] models, List<string> errors) RunAll(NSHAModel model, IExperiment[] experiments, params string[] ids)
		{
			Components.Instance.LoadPlugin(typeof(EdgeLabel).Assembly);
			var graph = new TransformationGraph(ids.Select(id => new Guid(id)).ToArray());
			var parameters = graph.GetDefaultParameters();
			if (experiments != null)
				((ExperimentParameters)parameters(new Guid(Experiments))).Experiments = experiments;
			var errors = new Errors();
			var result = graph.Execute(model, parameters, new OperationState(CancellationToken.None, 100), errors);
			return (result?.Cast<NSHAModel>().ToArray(), errors.Messages);
		}

		static (NSHAModel model, List<string> errors) Run(NSHAModel model, params string[] ids)
		{
			var (models, errors) = RunAll(model, null, ids);
			// Single throws if more than one model comes back, so Run suits only runs without
			// several experiments.
			return (models?.Single(), errors);
		}

		/// <summary>
		/// Substitutes numbers for variables named in values, folds every other node, and casts the
		/// result to BooleanValue; an expression that does not fold down to a boolean throws.
		/// </summary>
		static object Eval(Expression e, Dictionary<string, double> values)
			=> ((BooleanValue)e.Replace(n => n is VariableReference r && values.TryGetValue(r.Symbol.Name, out var v) ? Num(v) : FoldNode(n))).Value;

		[Fact]
		public void DigitalClocks()
		{
			var l0 = new Location("l0", new LessThanOrEqual(Ref(c), Num(2), null));
			var l1 = new Location("l1", null);
			var p = Aut("P", new[] { l0, l1 }, Edge(l0, "a", new GreaterThanOrEqual(Ref(c), Num(1), null), Br(1, l1, Reset(c))));
			var timed = new Property("T", null, PropertyClass.Probability, true, new LessThanOrEqual(Ref(VariableSymbol.GlobalTime), Num(3), null), null, null);
			var (model, errors) = Run(Model(new[] { timed }, p), Localise, Encode, Digital);
			Assert.Empty(errors);
			var automata = model.AutomataNetwork.AutomataComposition.ToArray();
			Assert.Equal(new[] { "P", "GlobalTime" }, automata.Select(a => a.Name));
			var clock = automata[0].Variables.Single(v => v.Name == "c");
			// The cap is 3: the largest constant c is compared with is 2, from the invariant, and
			// 2 + 1 = 3.
			Assert.Equal(3.0, ((NumericValue)((IntType)clock.Type).UpperBound).Value);
			var ticks = automata[0].Edges.Where(e => e.Label.Name == "tick").ToArray();
			Assert.Equal(2, ticks.Length);
			Assert.Contains(new EdgeLabel("tick"), model.AutomataNetwork.EdgeLabels);
			// Of the two tick edges, the one with a single assignment is the one that advances c.
			var advance = ticks.Single(e => e.Branches[0].Assignments.Length == 1);
			Assert.Equal(clock, advance.Branches[0].Assignments[0].Target);
			// In l0 (P_location 0) the invariant c <= 2 lets c tick from 1 but not from 2; in l1
			// there is no invariant, so c ticks from 2 but not from the cap 3.
			Assert.Equal(true, Eval(advance.Guard, new Dictionary<string, double> { ["c"] = 1, ["P_location"] = 0 }));
			Assert.Equal(false, Eval(advance.Guard, new Dictionary<string, double> { ["c"] = 2, ["P_location"] = 0 }));
			Assert.Equal(true, Eval(advance.Guard, new Dictionary<string, double> { ["c"] = 2, ["P_location"] = 1 }));
			Assert.Equal(false, Eval(advance.Guard, new Dictionary<string, double> { ["c"] = 3, ["P_location"] = 1 }));
			var time = automata[1].Variables.Single();
			// GlobalTime is capped at 4, the property's time bound 3 plus one.
			Assert.Equal(4.0, ((NumericValue)((IntType)time.Type).UpperBound).Value);
			Assert.Equal(2, automata[1].Edges.Length);
			// The property now refers to the new time variable instead of the built-in global
			// time.
			Assert.Contains(model.AutomataNetwork.Properties[0].PropertyExpression.Descendants(), e => e is VariableReference r && r.Symbol == time);

			// A strict clock comparison c > 1 ends the run with no model and exactly one error.
			var strict = Aut("P", new[] { l1 }, Edge(l1, "a", new GreaterThan(Ref(c), Num(1), null), Br(1, l1)));
			(model, errors) = Run(Model(new Property[0], strict), Localise, Encode, Digital);
			Assert.Null(model);
			Assert.Single(errors);
		}

		[Fact]
		public void DigitalClocksAdvanceSharedClocksAndCapResets()
		{
			var l = new Location("l", null);
			// A's guard compares c with 2, so the cap is 3, and the assignment of 5 is lowered to
			// 3.
			var a = Aut("A", new[] { l }, Edge(l, "a", new GreaterThanOrEqual(Ref(c), Num(2), null), Br(1, l, new Assignment(c, Num(5)))));
			var b = Aut("B", new[] { new Location("m", new LessThanOrEqual(Ref(c), Num(1), null)) });
			var (model, errors) = Run(Model(new Property[0], a, b), Localise, Digital);
			Assert.Empty(errors);
			var automata = model.AutomataNetwork.AutomataComposition.ToArray();
			Assert.Equal(3.0, ((NumericValue)automata[0].Edges.Single(e => e.Label.Name == "a").Branches[0].Assignments[0].Value).Value);
			var tick = automata[1].Edges.Single();
			// B's invariant c <= 1 lets its tick edge fire from c = 0 but not from c = 1.
			Assert.Equal(true, Eval(tick.Guard, new Dictionary<string, double> { ["c"] = 0 }));
			Assert.Equal(false, Eval(tick.Guard, new Dictionary<string, double> { ["c"] = 1 }));
		}

		[Fact]
		public void ClocksComparedWithOpenConstants()
		{
			// N is an open constant: its Constant entry below has no value.
			var n = new VariableSymbol("N", new IntType(null, null), VariableSymbolTag.Constant, null);
			var l = new Location("l", new LessThanOrEqual(Ref(c), Ref(n), null));
			NSHAModel WithN(Expression bound)
			{
				var model = Model(new Property[0], Aut("P", new[] { l }, Edge(l, "a", new GreaterThanOrEqual(Ref(c), bound, null), Br(1, l))));
				return model.With(model.AutomataNetwork.With(constants: new[] { new Constant(n, null) }));
			}
			// When the literal 2 is mixed with the open N, the run gives no model and one error
			// mentioning N; the same model under the other id used below gives no errors.
			var (digital, errors) = Run(WithN(Ref(n)), Localise, Digital);
			Assert.Empty(errors);
			var clock = digital.AutomataNetwork.AutomataComposition.Single().Variables.Single(v => v.Name == "c");
			// With the bound given only by N, the clock's cap stays symbolic as N + 1.
			Assert.Equal("(N + 1)", ((IntType)clock.Type).UpperBound.ToString());
			(digital, errors) = Run(WithN(Num(2)), Localise, Digital);
			Assert.Null(digital);
			Assert.Contains("depends on N", Assert.Single(errors));
			(_, errors) = Run(WithN(Ref(n)), Localise, "68E38D92-14C1-4774-AEB7-3CEAD9E3822D");
			Assert.Empty(errors);
		}

		[Fact]
		public void FlattenJoinsSharedLabels()
		{
			Location a0 = new Location("a0", null), a1 = new Location("a1", null), b0 = new Location("b0", null), b1 = new Location("b1", null);
			// A's go edge splits 0.5/0.5 and B's splits 0.25/0.75, so flattening yields branch
			// products 0.125, 0.375, 0.125 and 0.375. The first branch targets a1_b1 and carries
			// only B's assignment.
			var a = Aut("A", new[] { a0, a1 }, Edge(a0, "go", new LessThan(Ref(x), Num(3), null), Br(0.5, a1), Br(0.5, a0)), Edge(a1, "tau", null, Br(1, a0)));
			var b = Aut("B", new[] { b0, b1 }, Edge(b0, "go", new GreaterThan(Ref(x), Num(0), null), Br(0.25, b1, new Assignment(x, Num(1))), Br(0.75, b0)));
			var (model, errors) = Run(Model(new Property[0], a, b), Flatten);
			Assert.Empty(errors);
			var flat = model.AutomataNetwork.AutomataComposition.Single();
			Assert.Equal("A_B", flat.Name);
			// The flat automaton has 2 × 2 locations.
			Assert.Equal(4, flat.Locations.Length);
			var go = flat.Edges.Single(e => e.Label.Name == "go");
			Assert.IsType<BooleanAnd>(go.Guard);
			Assert.Equal(new[] { 0.125, 0.375, 0.125, 0.375 }, go.Branches.Select(br => ((NumericValue)br.Probability).Value));
			Assert.Equal("a1_b1", go.Branches[0].Target.Name);
			Assert.Single(go.Branches[0].Assignments);
			// A's tau edge from a1 interleaves with each of B's two locations, giving two silent
			// edges.
			Assert.Equal(2, flat.Edges.Count(e => e.Label.IsSilent));
		}

		[Fact]
		public void LocaliseVariables()
		{
			var l = new Location("l", null);
			// A writes both c and x, while B only reads c, so both globals become variables of A.
			var a = Aut("A", new[] { l }, Edge(l, "tau", null, Br(1, l, Reset(c), new Assignment(x, Num(1)))));
			var b = Aut("B", new[] { l }, Edge(l, "tau", new GreaterThanOrEqual(Ref(c), Num(1), null), Br(1, l)));
			var (model, errors) = Run(Model(new Property[0], a, b), Localise);
			Assert.Empty(model.AutomataNetwork.GlobalVariables);
			Assert.Equal(new[] { c, x }, model.AutomataNetwork.AutomataComposition.First().Variables);

			// Once both automata reset c, localisation fails with a single error naming the clock.
			var both = Aut("B", new[] { l }, Edge(l, "tau", null, Br(1, l, Reset(c))));
			(model, errors) = Run(Model(new Property[0], a, both), Localise);
			Assert.Null(model);
			Assert.Contains("Clock c", Assert.Single(errors));
		}

		[Fact]
		public void ExperimentsConstantsAndNames()
		{
			// max is open, N is defined as max + 1, and init ranges over 0..N.
			var max = new VariableSymbol("max", new IntType(null, null), VariableSymbolTag.Constant, null);
			var n = new VariableSymbol("N", new IntType(null, null), VariableSymbolTag.Constant, null);
			var y = new VariableSymbol("init", new IntType(Num(0), Ref(n)), VariableSymbolTag.GlobalVariable, null);
			var l = new Location("l", null);
			var model = Model(new Property[0], Aut("module", new[] { l }, Edge(l, "rate", new LessThan(Ref(y), Ref(n), null), Br(1, l, new Assignment(y, new Addition(Ref(y), Num(1), null))))));
			model = model.With(model.AutomataNetwork.With(constants: new[] { new Constant(max, null), new Constant(n, new Addition(Ref(max), Num(1), null)) },
				globals: new[] { y }, initialValues: new Expression[] { Num(0) }));
			var experiments = new[] { 2L, 4L }.Select(v => (IExperiment)new Experiment(new[] { new KeyValuePair<string, TypedValue>("max", new TypedValue(v, TypeInfo.LongInteger)) })).ToArray();
			var (models, errors) = RunAll(model, experiments, Experiments, Inline, Names);
			Assert.Empty(errors);
			// One model per experiment. models[1] has max = 4, so N folds to 5 and appears as the
			// literal 5 in init_'s bound and in the guard.
			Assert.Equal(2, models.Length);
			Assert.Same(experiments[1], models[1].Tags.Last());
			var network = models[1].AutomataNetwork;
			// max, init, module and rate get a trailing underscore, while N keeps its name.
			Assert.Equal(new[] { "max_", "N" }, network.Constants.Select(k => k.Name));
			Assert.Equal(5.0, ((NumericValue)network.Constants[1].Value).Value);
			var v = network.GlobalVariables.Single();
			Assert.Equal("init_", v.Name);
			Assert.Equal(5.0, ((NumericValue)((IntType)v.Type).UpperBound).Value);
			var automaton = network.AutomataComposition.Single();
			Assert.Equal("module_", automaton.Name);
			Assert.Equal("rate_", automaton.Edges[0].Label.Name);
			Assert.Equal("(init_ < 5)", automaton.Edges[0].Guard.ToString());
			Assert.Equal(v, automaton.Edges[0].Branches[0].Assignments[0].Target);
		}
	}
}
