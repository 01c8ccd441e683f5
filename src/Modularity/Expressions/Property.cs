using System;
using System.Linq;
using Modest.Modularity;

namespace Modest.Expressions
{
	/// <summary>
	/// The kinds of property.
	/// </summary>
	[Flags]
	public enum PropertyClass
	{
		Probability = 1,
		RewardBounded = 2
	}

	/// <summary>
	/// A named property: the maximum or minimum probability of reaching a goal, or the expected
	/// accumulated reward until it is reached.
	/// </summary>
	public sealed class Property : IProperty
	{
		/// <summary>Creates the property.</summary>
		public Property(string name, ILocation location, PropertyClass propertyClass, bool maximum, Expression propertyExpression, VariableSymbol reward, Expression initialStates)
		{
			Name = name;
			Location = location;
			PropertyClass = propertyClass;
			Maximum = maximum;
			PropertyExpression = propertyExpression;
			Reward = reward;
			InitialStates = initialStates;
		}

		/// <inheritdoc/>
		public string Name { get; }
		/// <summary>Where the property is declared.</summary>
		public ILocation Location { get; }
		/// <summary>The kind of property.</summary>
		public PropertyClass PropertyClass { get; }
		/// <summary>Whether the maximum (else the minimum) is asked for.</summary>
		public bool Maximum { get; }
		/// <summary>The goal.</summary>
		public Expression PropertyExpression { get; }
		/// <summary>The transient variable accumulated, for reward properties.</summary>
		public VariableSymbol Reward { get; }
		/// <summary>The states the property is evaluated in, or null.</summary>
		public Expression InitialStates { get; }

		/// <summary>Whether the property refers to global time.</summary>
		public bool NeedsGlobalTime => new[] { PropertyExpression, InitialStates }.Where(e => e != null)
			.SelectMany(e => e.Descendants()).Any(e => e is VariableReference r && r.Symbol == VariableSymbol.GlobalTime);

		/// <summary>Rebuilds the property's expressions bottom-up with the function.</summary>
		public Property Replace(Func<Expression, Expression> replace)
		{
			var reward = Reward == null ? null : (new VariableReference(Reward, Location).Replace(replace) as VariableReference)?.Symbol ?? Reward;
			return new Property(Name, Location, PropertyClass, Maximum, PropertyExpression.Replace(replace), reward, InitialStates?.Replace(replace));
		}
	}
}
