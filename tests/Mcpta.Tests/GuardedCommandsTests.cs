/*
 * Builds a one-location automaton with a probabilistic edge and a transient cost variable, and
 * runs it through the guarded-commands conversion found by id with a requested ModelType. It saves
 * the model and property text to memory streams and compares the exact output. The tests show the
 * model type falling back to MDP without a clock, and transient assignments moving into reward
 * items.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Modest.Automaton;
using Modest.Expressions;
using Modest.Graphs;
using Modest.GuardedCommands;
using Modest.Modularity;

namespace Modest.Tests
{
	public class GuardedCommandsTests
	{
		static NumericValue N(double v) => new NumericValue(v, null);
		static VariableReference R(VariableSymbol v) => new VariableReference(v, null);

		/// <summary>
		/// x ranges over 0..1 and cost is a transient over 0..9. withClock adds a real c and the
		/// invariant c &lt;= 2, and all variables start at 0.
		/// </summary>
		static (GuardedCommandsModel Model, string Text, string Properties) Convert(bool withClock, ModelType requested)
		{
			var x = new VariableSymbol("x", new IntType(N(0), N(1)), VariableSymbolTag.LocalVariable, null);
			var cost = new VariableSymbol("cost", new IntType(N(0), N(9)), VariableSymbolTag.TransientVariable, null);
			var c = new VariableSymbol("c", RealType.Instance, VariableSymbolTag.LocalVariable, null);
			var vars = withClock ? new[] { x, cost, c } : new[] { x, cost };
			var loc = new Location("l", withClock ? new LessThanOrEqual(R(c), N(2), null) : null);
			var a = new EdgeLabel("a");
			// Only the 0.25 branch sets x; both branches set cost, to 2 and 4.
			var edge = new Edge(loc, a, new LessThan(R(x), N(1), null), new[] {
				new Branch(N(0.25), new[] { new Assignment(x, N(1)), new Assignment(cost, N(2)) }, loc),
				new Branch(N(0.75), new[] { new Assignment(cost, N(4)) }, loc) });
			var automaton = new Automaton.Automaton("P", new[] { loc }, loc, vars, vars.Select(v => (Expression)N(0)).ToArray(), new[] { edge });
			var properties = new[] {
				new Property("P1", null, PropertyClass.Probability, true, new Equal(R(x), N(1), null), null, null),
				new Property("R1", null, PropertyClass.RewardBounded, false, new Equal(R(x), N(1), null), cost, null) };
			return Convert(automaton, properties, requested);
		}

		/// <summary>
		/// Wraps the automaton as a single leaf with the distinct labels of its edges and no
		/// globals. ModelType is set by reflection because the parameters object is only known
		/// through the conversion interface.
		/// </summary>
		static (GuardedCommandsModel Model, string Text, string Properties) Convert(Automaton.Automaton automaton, Property[] properties, ModelType requested)
		{
			var network = new AutomataNetwork(new LeafComponent<Automaton.Automaton, EdgeLabel>(automaton), automaton.Edges.Select(e => e.Label).Distinct().ToArray(),
				new Constant[0], new VariableSymbol[0], new Expression[0], new object[0], new object[0], properties, null);
			Components.Instance.LoadPlugin(typeof(GuardedCommandsModel).Assembly);
			var conversion = (IModelConversion)Components.Instance.GetRequired(new Guid("BEB903AA-B2DE-46FD-A4A6-E5CB8555449E"));
			var parameters = conversion.GetDefaultParameters();
			parameters.GetType().GetProperty("ModelType").SetValue(parameters, requested);
			var state = new OperationState(CancellationToken.None, 100);
			var model = (GuardedCommandsModel)conversion.Convert(parameters, new NSHAModel(network, null, null, null), state, null).Single();
			var streams = new[] { new MemoryStream(), new MemoryStream() };
			// The model text goes to the first stream and the property text to the second,
			// matching the order of the two file names.
			Assert.True(model.ToDocument(null, state, null).Save(streams, new[] { "m.nm", "m.props" }, state, null));
			return (model, Encoding.UTF8.GetString(streams[0].ToArray()), Encoding.UTF8.GetString(streams[1].ToArray()));
		}

		[Fact]
		public void WithoutClockIsMdpWithRewards()
		{
			var (model, text, properties) = Convert(false, ModelType.PTA);
			// PTA was requested, but without a clock the result is an MDP. The 0.75 branch prints
			// as true because its only assignment, to the transient cost, is left out of the
			// module.
			Assert.Equal(ModelType.MDP, model.Model.Type);
			Assert.StartsWith("mdp\n", text);
			var module = text.IndexOf("module P\n\tx : [0..1] init 0;\n\t[a] (x<1) -> 0.25:(x'=1) + 0.75:true;\nendmodule\n");
			// The reward 3.5 is the expected cost over the branches: 0.25 × 2 + 0.75 × 4.
			var rewards = text.IndexOf("rewards \"cost\"\n\t[a] (x<1) : 3.5;\nendrewards\n");
			Assert.True(module >= 0 && rewards > module, text);
			// P1 is a maximum and R1 a minimum, following each property's Maximum flag.
			Assert.Equal("\"P1\": Pmax=? [ F (x=1) ];\n\"R1\": R{\"cost\"}min=? [ F (x=1) ];\n", properties);
		}

		[Fact]
		public void RewardItemsMatchTheirOwnEdge()
		{
			var cost = new VariableSymbol("cost", new IntType(N(0), N(9)), VariableSymbolTag.TransientVariable, null);
			var loc = new Location("l", null);
			// Each Pay edge is silent and sets cost to its own value.
			Edge Pay(double value) => new Edge(loc, EdgeLabel.Silent, new BooleanValue(true, null), new[] { new Branch(N(1), new[] { new Assignment(cost, N(value)) }, loc) });
			var automaton = new Automaton.Automaton("P", new[] { loc }, loc, new[] { cost }, new Expression[] { N(0) }, new[] { Pay(1), Pay(5) });
			var text = Convert(automaton, new Property[0], ModelType.PTA).Text;
			// The two silent edges get distinct labels, tau_1 and tau_2, so each reward item, 1
			// and 5, is tied to its own command.
			Assert.Contains("\t[tau_1] true -> true;\n\t[tau_2] true -> true;\n", text);
			Assert.Contains("rewards \"cost\"\n\t[tau_1] true : 1;\n\t[tau_2] true : 5;\nendrewards\n", text);
		}

		[Fact]
		public void WithClockIsPta()
		{
			var (model, text, _) = Convert(true, ModelType.PTA);
			Assert.Equal(ModelType.PTA, model.Model.Type);
			Assert.StartsWith("pta\n", text);
			// With a clock the output is a PTA that declares c as a clock and keeps the invariant,
			// and cost still gets no update.
			Assert.Contains("\tc : clock;\n\tinvariant\n\t\t(c<=2)\n\tendinvariant\n", text);
			Assert.DoesNotContain("cost'", text);
			// Requesting MDP explicitly gives an MDP even with a clock present.
			Assert.Equal(ModelType.MDP, Convert(true, ModelType.MDP).Model.Model.Type);
		}
	}
}
