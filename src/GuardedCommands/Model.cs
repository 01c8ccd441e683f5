using System;
using System.Collections.Generic;
using System.ComponentModel;
using Modest.Automaton;
using Modest.Expressions;
using Modest.Graphs;
using Modest.Modularity;

namespace Modest.GuardedCommands
{
	/// <summary>
	/// The type of a model.
	/// </summary>
	public enum ModelType
	{
		[Description("Markov decision process (no clocks).")]
		MDP,
		[Description("Probabilistic timed automaton (default).")]
		PTA
	}

	/// <summary>
	/// One probabilistic outcome of a command.
	/// </summary>
	public sealed class Update
	{
		/// <summary>Creates the update.</summary>
		public Update(Expression probability, Assignment[] assignments)
		{
			Probability = probability;
			Assignments = assignments;
		}

		/// <summary>The probability.</summary>
		public Expression Probability { get; }
		/// <summary>The assignments.</summary>
		public Assignment[] Assignments { get; }
	}

	/// <summary>
	/// A guarded command.
	/// </summary>
	public sealed class Command
	{
		/// <summary>Creates the command.</summary>
		public Command(EdgeLabel label, Expression guard, Update[] updates)
		{
			Label = label;
			Guard = guard;
			Updates = updates;
		}

		/// <summary>The action.</summary>
		public EdgeLabel Label { get; }
		/// <summary>The guard.</summary>
		public Expression Guard { get; }
		/// <summary>The probabilistic outcomes.</summary>
		public Update[] Updates { get; }
	}

	/// <summary>
	/// A module: variables, an invariant and commands.
	/// </summary>
	public sealed class Module
	{
		/// <summary>Creates the module.</summary>
		public Module(string name, Command[] commands, VariableSymbol[] variables, Expression[] initialValues, Expression invariant)
		{
			Name = name;
			Commands = commands;
			Variables = variables;
			InitialValues = initialValues;
			Invariant = invariant;
		}

		/// <summary>The name.</summary>
		public string Name { get; }
		/// <summary>The commands.</summary>
		public Command[] Commands { get; }
		/// <summary>The local variables.</summary>
		public VariableSymbol[] Variables { get; }
		/// <summary>The initial values, in the same order.</summary>
		public Expression[] InitialValues { get; }
		/// <summary>The invariant.</summary>
		public Expression Invariant { get; }
	}

	/// <summary>
	/// A transition reward: the value earned by a command with the label whose guard holds.
	/// </summary>
	public sealed class TransitionReward
	{
		/// <summary>Creates the reward item.</summary>
		public TransitionReward(EdgeLabel label, Expression guard, Expression value)
		{
			Label = label;
			Guard = guard;
			Value = value;
		}

		/// <summary>The action.</summary>
		public EdgeLabel Label { get; }
		/// <summary>The guard.</summary>
		public Expression Guard { get; }
		/// <summary>The reward.</summary>
		public Expression Value { get; }
	}

	/// <summary>
	/// A named reward structure.
	/// </summary>
	public sealed class RewardStructure
	{
		/// <summary>Creates the reward structure.</summary>
		public RewardStructure(string name, TransitionReward[] rewards)
		{
			Name = name;
			Rewards = rewards;
		}

		/// <summary>The name.</summary>
		public string Name { get; }
		/// <summary>The reward items.</summary>
		public TransitionReward[] Rewards { get; }
	}

	/// <summary>
	/// A guarded-command model.
	/// </summary>
	public sealed class Model
	{
		/// <summary>Creates the model.</summary>
		public Model(ModelType type, Composition<Module, EdgeLabel> moduleComposition, EdgeLabel[] edgeLabels, Constant[] constants, VariableSymbol[] globalVariables, Expression[] initialValues, object[] customTypes, object[] functions, RewardStructure[] rewards, Property[] properties)
		{
			Type = type;
			ModuleComposition = moduleComposition;
			EdgeLabels = edgeLabels;
			Constants = constants;
			GlobalVariables = globalVariables;
			InitialValues = initialValues;
			CustomTypes = customTypes;
			Functions = functions;
			Rewards = rewards;
			Properties = properties;
		}

		/// <summary>The model type.</summary>
		public ModelType Type { get; }
		/// <summary>The composition of the modules.</summary>
		public Composition<Module, EdgeLabel> ModuleComposition { get; }
		/// <summary>The actions.</summary>
		public EdgeLabel[] EdgeLabels { get; }
		/// <summary>The constants.</summary>
		public Constant[] Constants { get; }
		/// <summary>The global variables.</summary>
		public VariableSymbol[] GlobalVariables { get; }
		/// <summary>The global variables' initial values.</summary>
		public Expression[] InitialValues { get; }
		/// <summary>Custom types (none).</summary>
		public object[] CustomTypes { get; }
		/// <summary>Functions (none).</summary>
		public object[] Functions { get; }
		/// <summary>The reward structures.</summary>
		public RewardStructure[] Rewards { get; }
		/// <summary>The properties.</summary>
		public Property[] Properties { get; }
	}

	/// <summary>
	/// A guarded-command model in the modelling framework.
	/// </summary>
	public sealed class GuardedCommandsModel : Modularity.Model
	{
		/// <summary>Creates the model.</summary>
		public GuardedCommandsModel(Model model, ILocation location, IDocument originalDocument, IEnumerable<Guid> restrictions, IEnumerable<object> tags)
			: base(originalDocument, restrictions, tags)
		{
			Model = model;
			Location = location;
		}

		/// <summary>The guarded-command model.</summary>
		public Model Model { get; }
		/// <summary>Where the model is declared.</summary>
		public ILocation Location { get; }

		/// <inheritdoc/>
		public override IEnumerable<IProperty> Properties => Model.Properties;

		/// <summary>A document whose Save writes the PRISM model to the first stream and the properties to the second.</summary>
		public override IDocument ToDocument(IParameterObject parameters, OperationState operationState, IErrorHandler errors)
		{
			try
			{
				return new PrismDocument(this);
			}
			finally
			{
				operationState.MarkCompleted();
			}
		}
	}
}
