using System;
using System.Collections.Generic;
using System.Linq;
using Modest.Expressions;
using Modest.Graphs;
using Modest.Modularity;

namespace Modest.Automaton
{
	/// <summary>
	/// The parameters of a conversion that takes none.
	/// </summary>
	public sealed class NoParameters : ParameterObject
	{
		/// <summary>Nothing to copy.</summary>
		public override void Load(IParameterObject parameters) { }
		/// <summary>A new instance.</summary>
		public override object Clone() => new NoParameters();
	}

	/// <summary>
	/// Base class of conversions from networks to networks (formalism NSTA), without restrictions.
	/// </summary>
	public abstract class NetworkConversion<TParams> : ModelConversion<NSHAModel, TParams>
		where TParams : class, IParameterObject, new()
	{
		static readonly Guid formalism = new Guid("628230BA-EEC7-4C5B-A94B-BA05B96A854A");
		readonly Guid id;
		readonly string name;

		/// <summary>Creates the conversion.</summary>
		protected NetworkConversion(string id, string name)
		{
			this.id = new Guid(id);
			this.name = name;
		}

		/// <inheritdoc/>
		public override Guid Id => id;
		/// <inheritdoc/>
		public override string Name => name;
		/// <inheritdoc/>
		public override Guid SourceFormalism => formalism;
		/// <inheritdoc/>
		public override Guid TargetFormalism => formalism;
		/// <inheritdoc/>
		public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters) => Enumerable.Empty<Guid>();
		/// <inheritdoc/>
		public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters) => Enumerable.Empty<Guid>();

		protected override IModel[] Convert(TParams conversionParameters, NSHAModel model, OperationState operationState, IErrorHandler errors)
			=> Convert(conversionParameters, model, errors.GetComponentErrorHandler(Id))?.ToArray();

		/// <summary>Converts a model; null after reporting errors.</summary>
		protected abstract IEnumerable<IModel> Convert(TParams parameters, NSHAModel model, ComponentErrorHandler error);

		/// <summary>Reports an error.</summary>
		protected static void Fail(ComponentErrorHandler error, string message, ILocation location) => error(string.Empty, message, Severity.Error, location);
	}

	/// <summary>
	/// Base class of parameterless conversions that turn one network into another.
	/// </summary>
	public abstract class NetworkConversion : NetworkConversion<NoParameters>
	{
		/// <summary>Creates the conversion.</summary>
		protected NetworkConversion(string id, string name) : base(id, name) { }

		protected override IEnumerable<IModel> Convert(NoParameters parameters, NSHAModel model, ComponentErrorHandler error)
		{
			var network = Convert(model.AutomataNetwork, error);
			return network == null ? null : new[] { model.With(network) };
		}

		/// <summary>Converts the network; null after reporting errors.</summary>
		protected abstract AutomataNetwork Convert(AutomataNetwork network, ComponentErrorHandler error);
	}

	/// <summary>
	/// Helpers that rebuild networks and expressions.
	/// </summary>
	public static class NetworkRewriting
	{
		/// <summary>The model with another network (and tags).</summary>
		public static NSHAModel With(this NSHAModel model, AutomataNetwork network, IEnumerable<object> tags = null)
			=> new NSHAModel(network, model.OriginalDocument, model.Restrictions, tags ?? model.Tags);

		/// <summary>The network with some parts replaced; new automata are composed anew.</summary>
		public static AutomataNetwork With(this AutomataNetwork n, IEnumerable<Automaton> automata = null, IEnumerable<EdgeLabel> labels = null, Constant[] constants = null,
			VariableSymbol[] globals = null, Expression[] initialValues = null, Property[] properties = null)
			=> new AutomataNetwork(automata == null ? n.AutomataComposition : Compose(automata.ToArray()), labels?.ToArray() ?? n.EdgeLabels, constants ?? n.Constants,
				globals ?? n.GlobalVariables, initialValues ?? n.InitialValues, n.CustomTypes, n.GlobalFunctions, properties ?? n.Properties, n.Location);

		/// <summary>The automata in parallel, each pair of sides synchronising on the visible labels both use.</summary>
		public static Composition<Automaton, EdgeLabel> Compose(IList<Automaton> automata)
		{
			Composition<Automaton, EdgeLabel> c = new LeafComponent<Automaton, EdgeLabel>(automata[0]);
			for (int i = 1; i < automata.Count; i++)
				c = new ParallelComposition<Automaton, EdgeLabel>(c, new LeafComponent<Automaton, EdgeLabel>(automata[i]), Labels(c).Intersect(Labels(new[] { automata[i] })).ToArray());
			return c;
		}

		/// <summary>The visible labels the automata's edges use.</summary>
		public static IEnumerable<EdgeLabel> Labels(IEnumerable<Automaton> automata) => automata.SelectMany(a => a.Edges).Select(e => e.Label).Where(l => !l.IsSilent).Distinct();

		/// <summary>
		/// Rebuilds the network with every symbol mapped (bounds of int types included), then every expression node,
		/// and automaton and label names; symbols, if given, receives each symbol's image.
		/// </summary>
		public static AutomataNetwork Map(this AutomataNetwork n, Func<VariableSymbol, VariableSymbol> symbol, Func<Expression, Expression> node = null, Func<string, string> name = null,
			Dictionary<VariableSymbol, VariableSymbol> symbols = null)
		{
			symbols ??= new Dictionary<VariableSymbol, VariableSymbol>();
			name = name ?? (s => s);
			Expression F(Expression x)
			{
				x = x is VariableReference r ? new VariableReference(S(r.Symbol), r.Location) : x;
				return node == null ? x : node(x);
			}
			Expression E(Expression e) => e?.Replace(F);
			VariableSymbol S(VariableSymbol s)
			{
				if (symbols.TryGetValue(s, out var t))
					return t;
				t = symbol(s);
				if (t.Tag != VariableSymbolTag.Constant && t.Type is IntType i && new[] { i.LowerBound, i.UpperBound }.Any(b => b != null && !(b is NumericValue)))
					t = new VariableSymbol(t.Name, new IntType(E(i.LowerBound), E(i.UpperBound)), t.Tag, t.Location);
				return symbols[s] = t;
			}
			EdgeLabel L(EdgeLabel l) => l.IsSilent ? l : new EdgeLabel(name(l.Name));
			return n.With(n.AutomataComposition.Select(a => a.Map(S, E, L, name(a.Name))).ToArray(), n.EdgeLabels.Select(L),
				n.Constants.Select(c => new Constant(S(c.Symbol), E(c.Value))).ToArray(), n.GlobalVariables.Select(S).ToArray(),
				n.InitialValues.Select(E).ToArray(), n.Properties.Select(p => p.Replace(F)).ToArray());
		}

		/// <summary>Rebuilds the automaton with symbols, expressions and labels mapped; locations keep their order.</summary>
		public static Automaton Map(this Automaton a, Func<VariableSymbol, VariableSymbol> symbol, Func<Expression, Expression> expression,
			Func<EdgeLabel, EdgeLabel> label = null, string name = null, Func<Location, Expression> invariant = null)
		{
			var locations = a.Locations.ToDictionary(l => l, l => new Location(l.Name, invariant != null ? invariant(l) : expression(l.Invariant)));
			return new Automaton(name ?? a.Name, a.Locations.Select(l => locations[l]).ToArray(), locations[a.InitialLocation], a.Variables.Select(symbol).ToArray(),
				a.InitialValues.Select(expression).ToArray(), a.Edges.Select(e => new Edge(locations[e.Source], label?.Invoke(e.Label) ?? e.Label, expression(e.Guard),
					e.Branches.Select(b => new Branch(expression(b.Probability), b.Assignments.Select(x => new Assignment(symbol(x.Target), expression(x.Value))).ToArray(),
						locations[b.Target])).ToArray())).ToArray());
		}

		/// <summary>The invariants, guards, probabilities and assigned values of an automaton.</summary>
		public static IEnumerable<Expression> Expressions(this Automaton a) => a.Locations.Select(l => l.Invariant)
			.Concat(a.Edges.SelectMany(e => e.Branches.SelectMany(b => b.Assignments.Select(x => x.Value).Prepend(b.Probability)).Prepend(e.Guard))).Where(e => e != null);

		/// <summary>The expressions of all automata and properties.</summary>
		public static IEnumerable<Expression> Expressions(this AutomataNetwork n) => n.AutomataComposition.SelectMany(Expressions)
			.Concat(n.Properties.SelectMany(p => new[] { p.PropertyExpression, p.InitialStates })).Where(e => e != null);

		/// <summary>Whether the expression refers to the symbol.</summary>
		public static bool Refers(this Expression e, Func<VariableSymbol, bool> symbol) => e.Descendants().Any(x => x is VariableReference r && symbol(r.Symbol));

		/// <summary>Every sub-expression over literals replaced by its value.</summary>
		public static Expression Fold(this Expression e) => e?.Replace(FoldNode);

		/// <summary>The node replaced by its value when its operands are literals.</summary>
		public static Expression FoldNode(Expression e)
		{
			object V(Expression x) => x is NumericValue n ? n.Value : x is BooleanValue b ? b.Value : null;
			var value = e is UnaryExpression u && V(u.Operand) is object o ? u.Evaluate(o)
				: e is BinaryExpression b && V(b.Left) is object l && V(b.Right) is object r ? b.Evaluate(l, r) : null;
			return value is bool v ? new BooleanValue(v, e.Location) : value is double d ? new NumericValue(d, e.Location) : e;
		}

		/// <summary>The conjunction, leaving out null and true operands.</summary>
		public static Expression And(Expression a, Expression b)
			=> a == null || a is BooleanValue { Value: true } ? b : b == null || b is BooleanValue { Value: true } ? a : new BooleanAnd(a, b, null);

		/// <summary>A number literal.</summary>
		public static NumericValue Num(double value) => new NumericValue(value, null);

		/// <summary>A reference to the symbol.</summary>
		public static VariableReference Ref(VariableSymbol symbol) => new VariableReference(symbol, null);

		/// <summary>All ways to pick one element of each set.</summary>
		public static IEnumerable<T[]> Product<T>(IEnumerable<IEnumerable<T>> sets)
			=> sets.Aggregate(Enumerable.Repeat(new T[0], 1), (partial, set) => partial.SelectMany(p => set.Select(x => p.Append(x).ToArray())));
	}
}
