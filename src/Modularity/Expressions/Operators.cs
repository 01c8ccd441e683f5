using Modest.Modularity;

namespace Modest.Expressions
{
	/// <summary>Logical negation.</summary>
	public sealed class BooleanNot : UnaryExpression
	{
		/// <summary>Creates the node.</summary>
		public BooleanNot(Expression operand, ILocation location) : base(operand, location) { }
		/// <inheritdoc/>
		public override string Operator => "!";
		/// <inheritdoc/>
		public override object Evaluate(object operand) => !(bool)operand;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new BooleanNot(o[0], Location);
	}

	/// <summary>Arithmetic negation.</summary>
	public sealed class Negation : UnaryExpression
	{
		/// <summary>Creates the node.</summary>
		public Negation(Expression operand, ILocation location) : base(operand, location) { }
		/// <inheritdoc/>
		public override string Operator => "-";
		/// <inheritdoc/>
		public override object Evaluate(object operand) => -(double)operand;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new Negation(o[0], Location);
	}

	/// <summary>Conjunction.</summary>
	public sealed class BooleanAnd : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public BooleanAnd(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => "&";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => (bool)l && (bool)r;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new BooleanAnd(o[0], o[1], Location);
	}

	/// <summary>Disjunction.</summary>
	public sealed class BooleanOr : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public BooleanOr(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => "|";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => (bool)l || (bool)r;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new BooleanOr(o[0], o[1], Location);
	}

	/// <summary>Implication.</summary>
	public sealed class Implication : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public Implication(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => "=>";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => !(bool)l || (bool)r;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new Implication(o[0], o[1], Location);
	}

	/// <summary>Equality.</summary>
	public sealed class Equal : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public Equal(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => "=";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => l.Equals(r);
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new Equal(o[0], o[1], Location);
	}

	/// <summary>Inequality.</summary>
	public sealed class NotEqual : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public NotEqual(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => "!=";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => !l.Equals(r);
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new NotEqual(o[0], o[1], Location);
	}

	/// <summary>Less than.</summary>
	public sealed class LessThan : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public LessThan(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => "<";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => (double)l < (double)r;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new LessThan(o[0], o[1], Location);
	}

	/// <summary>Less than or equal.</summary>
	public sealed class LessThanOrEqual : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public LessThanOrEqual(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => "<=";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => (double)l <= (double)r;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new LessThanOrEqual(o[0], o[1], Location);
	}

	/// <summary>Greater than.</summary>
	public sealed class GreaterThan : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public GreaterThan(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => ">";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => (double)l > (double)r;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new GreaterThan(o[0], o[1], Location);
	}

	/// <summary>Greater than or equal.</summary>
	public sealed class GreaterThanOrEqual : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public GreaterThanOrEqual(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => ">=";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => (double)l >= (double)r;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new GreaterThanOrEqual(o[0], o[1], Location);
	}

	/// <summary>Addition.</summary>
	public sealed class Addition : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public Addition(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => "+";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => (double)l + (double)r;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new Addition(o[0], o[1], Location);
	}

	/// <summary>Subtraction.</summary>
	public sealed class Subtraction : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public Subtraction(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => "-";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => (double)l - (double)r;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new Subtraction(o[0], o[1], Location);
	}

	/// <summary>Multiplication.</summary>
	public sealed class Multiplication : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public Multiplication(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => "*";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => (double)l * (double)r;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new Multiplication(o[0], o[1], Location);
	}

	/// <summary>Division.</summary>
	public sealed class Division : BinaryExpression
	{
		/// <summary>Creates the node.</summary>
		public Division(Expression left, Expression right, ILocation location) : base(left, right, location) { }
		/// <inheritdoc/>
		public override string Operator => "/";
		/// <inheritdoc/>
		public override object Evaluate(object l, object r) => (double)l / (double)r;
		/// <inheritdoc/>
		protected override Expression WithOperands(Expression[] o) => new Division(o[0], o[1], Location);
	}
}
