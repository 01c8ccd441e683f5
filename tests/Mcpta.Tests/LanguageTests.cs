/*
 * Loads Modest source through ModestInputToolchain, either from strings or from the shared example
 * models, and checks the resulting automata network. Checks cover single-process structure and
 * properties, parallel composition and rewards, how statements, calls and do loops become
 * locations and edges, and error messages with file, line and column. Load returns null when no
 * NSHAModel comes back, and its Collector keeps each message prefixed with its location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Modest.Automaton;
using Modest.Expressions;
using Modest.Graphs;
using Modest.Language;
using Modest.Modularity;

namespace Modest.Tests
{
	public class LanguageTests
	{
		sealed class Collector : IErrorHandler
		{
			public readonly List<string> Messages = new();
			public ComponentErrorHandler GetComponentErrorHandler(Guid componentId) => (c, m, s, l) => Messages.Add(l + ": " + m);
			public LocationErrorHandler GetLocationErrorHandler(ILocation location, Guid componentId) => (c, m, s) => Messages.Add(location + ": " + m);
		}

		/// <summary>
		/// Walks up from the test binary folder to the folder holding the solution file, then
		/// further up until a sibling shared/models folder exists.
		/// </summary>
		static string Models()
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "Mcpta.slnx")))
				dir = dir.Parent;
			while (!Directory.Exists(Path.Combine(dir.FullName, "..", "shared", "models")))
				dir = dir.Parent;
			return Path.Combine(dir.FullName, "..", "shared", "models");
		}

		static AutomataNetwork Load(string text, string name, Collector errors = null)
		{
			var model = new ModestInputToolchain().Load(null, new Stream[] { new MemoryStream(Encoding.UTF8.GetBytes(text)) }, new[] { name },
				new OperationState(CancellationToken.None, 100), errors ?? new Collector());
			// The as cast turns a failed load, or any other model type, into null.
			return (model as NSHAModel)?.AutomataNetwork;
		}

		static AutomataNetwork LoadFile(string name) => Load(File.ReadAllText(Path.Combine(Models(), name)), name);

		[Fact]
		public void Pta()
		{
			var network = LoadFile("pta.modest");
			var sender = Assert.Single(network.AutomataComposition);
			Assert.Equal("Sender", sender.Name);
			var send = Assert.Single(sender.Edges, e => e.Label.Name == "send");
			Assert.Equal(new[] { 0.9, 0.1 }, send.Branches.Select(b => ((NumericValue)b.Probability).Value));
			Assert.NotNull(send.Source.Invariant);
			Assert.Equal(4, network.Properties.Length);
			var pmaxT = network.Properties[2];
			// The third property bounds global time, so it needs the time variable; the first does
			// not.
			Assert.True(pmaxT.NeedsGlobalTime);
			Assert.Contains(pmaxT.PropertyExpression.Descendants(), e => e is LessThanOrEqual l && l.Left is VariableReference r
				&& r.Symbol == VariableSymbol.GlobalTime && l.Right is NumericValue { Value: 2 });
			Assert.False(network.Properties[0].NeedsGlobalTime);
			// The model's one constant has no value, so it must be set from outside.
			Assert.Null(Assert.Single(network.Constants).Value);
		}

		[Fact]
		public void ParAndRewards()
		{
			var par = LoadFile("par.modest");
			var composition = Assert.IsType<ParallelComposition<Modest.Automaton.Automaton, EdgeLabel>>(par.AutomataComposition);
			Assert.Equal(new[] { "P", "Q" }, composition.Select(a => a.Name));
			Assert.Equal("go", Assert.Single(composition.Synchronised).Name);
			var mdp = LoadFile("mdp.modest");
			var r1 = mdp.Properties.Single(p => p.Name == "R1");
			Assert.Equal(PropertyClass.RewardBounded, r1.PropertyClass);
			Assert.False(r1.Maximum);
			Assert.Equal("cost", r1.Reward.Name);
			Assert.Equal(VariableSymbolTag.TransientVariable, r1.Reward.Tag);
			// The reward is a transient variable and the process keeps no local variables.
			Assert.Empty(mdp.AutomataComposition.Single().Variables);
		}

		[Fact]
		public void Statements()
		{
			// In the do loop, a increments x and returns to the start, while b breaks to stop,
			// which gives exactly two locations, with every edge leaving the initial one.
			var network = Load("action a, b; int(0..3) x; process P() { do { :: when(x < 3) a {= x = x + 1 =} :: b; break }; stop } P()", "t.modest");
			var p = network.AutomataComposition.Single();
			Assert.Equal(2, p.Locations.Length);
			Assert.All(p.Edges, e => Assert.Same(p.InitialLocation, e.Source));
			Assert.Same(p.InitialLocation, p.Edges.Single(e => e.Label.Name == "a").Branches[0].Target);
			// Edges[0] is the a edge, whose assignment targets the global x.
			Assert.Same(network.GlobalVariables[0], p.Edges[0].Branches[0].Assignments[0].Target);
			Assert.IsType<NumericValue>(network.InitialValues[0]);
		}

		[Fact]
		public void CallsAndDoLoopsTakeNoStepOfTheirOwn()
		{
			var main = LoadFile("callalt.modest").AutomataComposition.Single();
			var first = main.Edges.Where(e => e.Source == main.InitialLocation).ToArray();
			// The first step out of the initial location is a or tau, each with assignments, so a
			// call adds no step before them.
			Assert.Equal(new[] { "a", "tau" }, first.Select(e => e.Label.Name));
			Assert.All(first, e => Assert.NotEmpty(e.Branches[0].Assignments));
			Assert.NotNull(main.InitialLocation.Invariant);
			var loop = Load("action a, b; process P() { alt { :: do { :: a } :: b } } P()", "t.modest").AutomataComposition.Single();
			// A do loop inside alt offers both a and b from the initial location; Order sorts the
			// labels before comparing.
			Assert.Equal(new[] { "a", "b" }, loop.Edges.Where(e => e.Source == loop.InitialLocation).Select(e => e.Label.Name).Order());
		}

		/// <summary>
		/// Messages have the form file(line,column): text, and only the first is matched by prefix.
		/// A second message is expected only when the text calls Q, showing that checking continues
		/// past the first error.
		/// </summary>
		[Theory]
		[InlineData("action a;\nprocess P() {\n  a b }\nP()", "e.modest(3,5): expected")]
		[InlineData("action a;\nprocess P() { when(y > 1) a }\nP()", "e.modest(2,20): undeclared name 'y'")]
		[InlineData("process P() {\n\tc; Q() }\nP()", "e.modest(2,2): undeclared action 'c'")]
		[InlineData("process A() { B() }\nprocess B() {\n  A() }\nA()", "e.modest(3,3): cycle of process calls")]
		public void ErrorsAtLineAndColumn(string text, string expected)
		{
			var errors = new Collector();
			Assert.Null(Load(text, "e.modest", errors));
			Assert.StartsWith(expected, errors.Messages[0]);
			Assert.Equal(text.Contains("Q()") ? "e.modest(2,5): undeclared process 'Q'" : null, errors.Messages.ElementAtOrDefault(1));
		}
	}
}
