using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Modest.Modularity;

namespace Modest.Expressions
{
	/// <summary>
	/// An expression node.
	/// </summary>
	public abstract class Expression
	{
		/// <summary>Creates a node at a location.</summary>
		protected Expression(ILocation location)
		{
			Location = location;
		}

		/// <summary>Where the expression stands in the source.</summary>
		public ILocation Location { get; }

		/// <summary>The direct sub-expressions.</summary>
		public virtual Expression[] Operands => new Expression[0];

		/// <summary>The same node over other operands.</summary>
		protected virtual Expression WithOperands(Expression[] operands) => this;

		/// <summary>Rebuilds the expression bottom-up, applying the function to every node.</summary>
		public Expression Replace(Func<Expression, Expression> replace)
		{
			var operands = Operands;
			return replace(operands.Length == 0 ? this : WithOperands(operands.Select(o => o.Replace(replace)).ToArray()));
		}

		/// <summary>This node and all nodes below it.</summary>
		public IEnumerable<Expression> Descendants() => Enumerable.Repeat(this, 1).Concat(Operands.SelectMany(o => o.Descendants()));
	}

	/// <summary>
	/// A number.
	/// </summary>
	public sealed class NumericValue : Expression
	{
		/// <summary>Creates the literal.</summary>
		public NumericValue(double value, ILocation location) : base(location)
		{
			Value = value;
		}

		/// <summary>The value.</summary>
		public double Value { get; }

		/// <inheritdoc/>
		public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A truth value.
	/// </summary>
	public sealed class BooleanValue : Expression
	{
		/// <summary>Creates the literal.</summary>
		public BooleanValue(bool value, ILocation location) : base(location)
		{
			Value = value;
		}

		/// <summary>The value.</summary>
		public bool Value { get; }

		/// <inheritdoc/>
		public override string ToString() => Value ? "true" : "false";
	}

	/// <summary>
	/// A reference to a variable or constant; equal when the symbol is.
	/// </summary>
	public sealed class VariableReference : Expression
	{
		/// <summary>Creates the reference.</summary>
		public VariableReference(VariableSymbol symbol, ILocation location) : base(location)
		{
			Symbol = symbol;
		}

		/// <summary>The symbol referred to.</summary>
		public VariableSymbol Symbol { get; }

		/// <inheritdoc/>
		public override bool Equals(object obj) => obj is VariableReference other && Equals(other.Symbol, Symbol);

		/// <inheritdoc/>
		public override int GetHashCode() => Symbol.GetHashCode();

		/// <inheritdoc/>
		public override string ToString() => Symbol.Name;
	}

	/// <summary>
	/// An operator applied to one operand.
	/// </summary>
	public abstract class UnaryExpression : Expression
	{
		/// <summary>Creates the node.</summary>
		protected UnaryExpression(Expression operand, ILocation location) : base(location)
		{
			Operand = operand;
		}

		/// <summary>The operand.</summary>
		public Expression Operand { get; }

		/// <summary>The operator's symbol.</summary>
		public abstract string Operator { get; }

		/// <summary>Applies the operator to a value (bool or double).</summary>
		public abstract object Evaluate(object operand);

		/// <inheritdoc/>
		public override Expression[] Operands => new[] { Operand };

		/// <inheritdoc/>
		public override string ToString() => Operator + "(" + Operand + ")";
	}

	/// <summary>
	/// An operator applied to two operands.
	/// </summary>
	public abstract class BinaryExpression : Expression
	{
		/// <summary>Creates the node.</summary>
		protected BinaryExpression(Expression left, Expression right, ILocation location) : base(location)
		{
			Left = left;
			Right = right;
		}

		/// <summary>The left operand.</summary>
		public Expression Left { get; }

		/// <summary>The right operand.</summary>
		public Expression Right { get; }

		/// <summary>The operator's symbol.</summary>
		public abstract string Operator { get; }

		/// <summary>Applies the operator to values (bool or double).</summary>
		public abstract object Evaluate(object left, object right);

		/// <inheritdoc/>
		public override Expression[] Operands => new[] { Left, Right };

		/// <inheritdoc/>
		public override string ToString() => "(" + Left + " " + Operator + " " + Right + ")";
	}
}
