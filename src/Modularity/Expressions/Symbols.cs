using System.Collections.Generic;
using System.Linq;
using Modest.Modularity;

namespace Modest.Expressions
{
	/// <summary>
	/// What a symbol stands for.
	/// </summary>
	public enum VariableSymbolTag
	{
		Constant,
		GlobalVariable,
		LocalVariable,
		TransientVariable
	}

	/// <summary>
	/// The type of a variable or constant.
	/// </summary>
	public abstract class VariableType
	{
		/// <summary>The type of its values.</summary>
		public abstract TypeInfo GetTypeInfo();
	}

	/// <summary>
	/// Integers, bounded when both bounds are given.
	/// </summary>
	public sealed class IntType : VariableType
	{
		/// <summary>Creates the type; null bounds leave it unbounded.</summary>
		public IntType(Expression lowerBound, Expression upperBound)
		{
			LowerBound = lowerBound;
			UpperBound = upperBound;
		}

		/// <summary>The least value, or null.</summary>
		public Expression LowerBound { get; }
		/// <summary>The greatest value, or null.</summary>
		public Expression UpperBound { get; }

		/// <inheritdoc/>
		public override TypeInfo GetTypeInfo() => TypeInfo.LongInteger;
	}

	/// <summary>
	/// Truth values.
	/// </summary>
	public sealed class BoolType : VariableType
	{
		/// <summary>The single instance.</summary>
		public static readonly BoolType Instance = new BoolType();

		/// <inheritdoc/>
		public override TypeInfo GetTypeInfo() => TypeInfo.Boolean;
	}

	/// <summary>
	/// Real numbers; a variable of this type is a clock.
	/// </summary>
	public sealed class RealType : VariableType
	{
		/// <summary>The single instance.</summary>
		public static readonly RealType Instance = new RealType();

		/// <inheritdoc/>
		public override TypeInfo GetTypeInfo() => TypeInfo.Double;
	}

	/// <summary>
	/// A variable or constant.
	/// </summary>
	public sealed class VariableSymbol
	{
		/// <summary>The model's global time, which time bounds refer to.</summary>
		public static readonly VariableSymbol GlobalTime = new VariableSymbol("GlobalTime", RealType.Instance, VariableSymbolTag.GlobalVariable, null);

		/// <summary>Creates the symbol.</summary>
		public VariableSymbol(string name, VariableType type, VariableSymbolTag tag, ILocation location)
		{
			Name = name;
			Type = type;
			Tag = tag;
			Location = location;
		}

		/// <summary>The name.</summary>
		public string Name { get; }
		/// <summary>The type.</summary>
		public VariableType Type { get; }
		/// <summary>What the symbol stands for.</summary>
		public VariableSymbolTag Tag { get; }
		/// <summary>Where it is declared.</summary>
		public ILocation Location { get; }

		/// <summary>Whether this is a clock: a real-typed variable.</summary>
		public bool IsClock => Type is RealType && Tag != VariableSymbolTag.Constant;

		/// <inheritdoc/>
		public override string ToString() => Name;
	}

	/// <summary>
	/// A constant, open when it has no value.
	/// </summary>
	public sealed class Constant
	{
		/// <summary>Creates the constant.</summary>
		public Constant(VariableSymbol symbol, Expression value)
		{
			Symbol = symbol;
			Value = value;
		}

		/// <summary>The constant's symbol.</summary>
		public VariableSymbol Symbol { get; }
		/// <summary>The name.</summary>
		public string Name => Symbol.Name;
		/// <summary>The type.</summary>
		public VariableType Type => Symbol.Type;
		/// <summary>The value, or null when open.</summary>
		public Expression Value { get; }
	}

	/// <summary>
	/// Clock helpers.
	/// </summary>
	public static class ClockExtensions
	{
		/// <summary>
		/// For each clock, the largest constant (a number or a named constant) it is compared with, null where
		/// no single one is; null expressions are skipped.
		/// </summary>
		public static Dictionary<VariableSymbol, Expression> GetMaximumClockValues(this IEnumerable<Expression> expressions, Dictionary<VariableSymbol, Expression> maximumValues)
		{
			foreach (var comparison in expressions.Where(e => e != null).SelectMany(e => e.Descendants()).OfType<BinaryExpression>())
			{
				if (!(comparison is LessThan || comparison is LessThanOrEqual || comparison is GreaterThan || comparison is GreaterThanOrEqual || comparison is Equal || comparison is NotEqual))
					continue;
				var clock = comparison.Operands.OfType<VariableReference>().FirstOrDefault(r => r.Symbol.IsClock);
				var bound = comparison.Left == clock ? comparison.Right : comparison.Left;
				if (clock == null || !(bound is NumericValue || bound is VariableReference { Symbol.Tag: VariableSymbolTag.Constant }))
					continue;
				if (!maximumValues.TryGetValue(clock.Symbol, out var max) || max is NumericValue m && bound is NumericValue b && m.Value < b.Value)
					maximumValues[clock.Symbol] = bound;
				else if (!(max is NumericValue && bound is NumericValue) && !Equals(max, bound))
					maximumValues[clock.Symbol] = null;
			}
			return maximumValues;
		}
	}
}
