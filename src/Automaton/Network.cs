using System;
using System.Collections.Generic;
using System.Linq;
using Modest.Expressions;
using Modest.Graphs;
using Modest.Modularity;

namespace Modest.Automaton
{
	/// <summary>
	/// An action that edges are labelled with; equal when the names are.
	/// </summary>
	public sealed class EdgeLabel
	{
		/// <summary>The silent action, which never synchronises.</summary>
		public static readonly EdgeLabel Silent = new EdgeLabel("tau");

		/// <summary>Creates the label.</summary>
		public EdgeLabel(string name)
		{
			Name = name;
		}

		/// <summary>The action's name.</summary>
		public string Name { get; }

		/// <summary>Whether this is the silent action.</summary>
		public bool IsSilent => Equals(Silent);

		/// <inheritdoc/>
		public override bool Equals(object obj) => obj is EdgeLabel other && other.Name == Name;
		/// <inheritdoc/>
		public override int GetHashCode() => Name.GetHashCode();
		/// <inheritdoc/>
		public override string ToString() => Name;
	}

	/// <summary>
	/// A location of an automaton.
	/// </summary>
	public sealed class Location
	{
		/// <summary>Creates the location.</summary>
		public Location(string name, Expression invariant)
		{
			Name = name;
			Invariant = invariant;
		}

		/// <summary>The name.</summary>
		public string Name { get; }
		/// <summary>The invariant, or null.</summary>
		public Expression Invariant { get; }
	}

	/// <summary>
	/// An assignment of a value to a variable.
	/// </summary>
	public sealed class Assignment
	{
		/// <summary>Creates the assignment.</summary>
		public Assignment(VariableSymbol target, Expression value)
		{
			Target = target;
			Value = value;
		}

		/// <summary>The variable assigned.</summary>
		public VariableSymbol Target { get; }
		/// <summary>The value.</summary>
		public Expression Value { get; }
	}

	/// <summary>
	/// One probabilistic outcome of an edge.
	/// </summary>
	public sealed class Branch
	{
		/// <summary>Creates the branch.</summary>
		public Branch(Expression probability, Assignment[] assignments, Location target)
		{
			Probability = probability;
			Assignments = assignments;
			Target = target;
		}

		/// <summary>The probability.</summary>
		public Expression Probability { get; }
		/// <summary>The assignments, done at once.</summary>
		public Assignment[] Assignments { get; }
		/// <summary>The target location.</summary>
		public Location Target { get; }
	}

	/// <summary>
	/// An edge of an automaton.
	/// </summary>
	public sealed class Edge
	{
		/// <summary>Creates the edge.</summary>
		public Edge(Location source, EdgeLabel label, Expression guard, Branch[] branches)
		{
			Source = source;
			Label = label;
			Guard = guard;
			Branches = branches;
		}

		/// <summary>The source location.</summary>
		public Location Source { get; }
		/// <summary>The action.</summary>
		public EdgeLabel Label { get; }
		/// <summary>The guard.</summary>
		public Expression Guard { get; }
		/// <summary>The probabilistic outcomes.</summary>
		public Branch[] Branches { get; }
	}

	/// <summary>
	/// A probabilistic timed automaton.
	/// </summary>
	public sealed class Automaton
	{
		/// <summary>Creates the automaton.</summary>
		public Automaton(string name, Location[] locations, Location initialLocation, VariableSymbol[] variables, Expression[] initialValues, Edge[] edges)
		{
			Name = name;
			Locations = locations;
			InitialLocation = initialLocation;
			Variables = variables;
			InitialValues = initialValues;
			Edges = edges;
		}

		/// <summary>The name.</summary>
		public string Name { get; }
		/// <summary>The locations.</summary>
		public Location[] Locations { get; }
		/// <summary>The initial location.</summary>
		public Location InitialLocation { get; }
		/// <summary>The local variables.</summary>
		public VariableSymbol[] Variables { get; }
		/// <summary>The local variables' initial values, in the same order.</summary>
		public Expression[] InitialValues { get; }
		/// <summary>The edges.</summary>
		public Edge[] Edges { get; }
	}

	/// <summary>
	/// A network of automata with its constants, global variables and properties.
	/// </summary>
	public sealed class AutomataNetwork
	{
		/// <summary>Creates the network.</summary>
		public AutomataNetwork(Composition<Automaton, EdgeLabel> automataComposition, EdgeLabel[] edgeLabels, Constant[] constants, VariableSymbol[] globalVariables, Expression[] initialValues, object[] customTypes, object[] globalFunctions, Property[] properties, ILocation location)
		{
			AutomataComposition = automataComposition;
			EdgeLabels = edgeLabels;
			Constants = constants;
			GlobalVariables = globalVariables;
			InitialValues = initialValues;
			CustomTypes = customTypes;
			GlobalFunctions = globalFunctions;
			Properties = properties;
			Location = location;
		}

		/// <summary>The composition of the automata.</summary>
		public Composition<Automaton, EdgeLabel> AutomataComposition { get; }
		/// <summary>The actions.</summary>
		public EdgeLabel[] EdgeLabels { get; }
		/// <summary>The constants.</summary>
		public Constant[] Constants { get; }
		/// <summary>The global variables.</summary>
		public VariableSymbol[] GlobalVariables { get; }
		/// <summary>The global variables' initial values, in the same order.</summary>
		public Expression[] InitialValues { get; }
		/// <summary>Custom types (none in the Modest input).</summary>
		public object[] CustomTypes { get; }
		/// <summary>Global functions (none in the Modest input).</summary>
		public object[] GlobalFunctions { get; }
		/// <summary>The properties.</summary>
		public Property[] Properties { get; }
		/// <summary>Where the network is declared.</summary>
		public ILocation Location { get; }
	}

	/// <summary>
	/// A model that is a network of probabilistic timed automata.
	/// </summary>
	public sealed class NSHAModel : Modularity.Model
	{
		/// <summary>Creates the model.</summary>
		public NSHAModel(AutomataNetwork automataNetwork, IDocument originalDocument, IEnumerable<Guid> restrictions, IEnumerable<object> tags)
			: base(originalDocument, restrictions, tags)
		{
			AutomataNetwork = automataNetwork;
		}

		/// <summary>The network.</summary>
		public AutomataNetwork AutomataNetwork { get; }

		/// <inheritdoc/>
		public override IEnumerable<IProperty> Properties => AutomataNetwork.Properties;

		/// <summary>The open constants.</summary>
		public IEnumerable<IExperimentParameter> Parameters => AutomataNetwork.Constants.Where(c => c.Value == null)
			.Select(c => new ExperimentParameter(c.Name, c.Type.GetTypeInfo(), null, false)).ToArray();

		/// <summary>Whether each experiment gives exactly the open constants a value; reports the first that does not.</summary>
		public bool CheckExperiments(IEnumerable<IExperiment> experiments, LocationErrorHandler errors)
		{
			var names = Parameters.Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal);
			foreach (var experiment in experiments)
			{
				if (!experiment.Parameters.OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(names))
				{
					errors(string.Empty, "The experiment \"" + experiment.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" does not give exactly the open constants a value.", Severity.Error);
					return false;
				}
			}
			return true;
		}

		/// <inheritdoc/>
		public override IDocument ToDocument(IParameterObject parameters, OperationState operationState, IErrorHandler errors)
		{
			throw new NotSupportedException();
		}
	}
}
