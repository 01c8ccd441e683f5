using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Modest.Graphs
{
	/// <summary>
	/// A composition of components over labels; enumerates its leaves.
	/// </summary>
	public abstract class Composition<T, L> : IEnumerable<T>
	{
		/// <inheritdoc/>
		public abstract IEnumerator<T> GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// A single component.
	/// </summary>
	public sealed class LeafComponent<T, L> : Composition<T, L>
	{
		/// <summary>Creates the leaf.</summary>
		public LeafComponent(T component)
		{
			Component = component;
		}

		/// <summary>The component.</summary>
		public T Component { get; }

		/// <inheritdoc/>
		public override IEnumerator<T> GetEnumerator() => Enumerable.Repeat(Component, 1).GetEnumerator();
	}

	/// <summary>
	/// Two compositions running in parallel, synchronising on the given labels.
	/// </summary>
	public sealed class ParallelComposition<T, L> : Composition<T, L>
	{
		/// <summary>Creates the parallel composition.</summary>
		public ParallelComposition(Composition<T, L> left, Composition<T, L> right, L[] synchronised)
		{
			Left = left;
			Right = right;
			Synchronised = synchronised;
		}

		/// <summary>The left side.</summary>
		public Composition<T, L> Left { get; }
		/// <summary>The right side.</summary>
		public Composition<T, L> Right { get; }
		/// <summary>The labels both sides synchronise on.</summary>
		public L[] Synchronised { get; }

		/// <inheritdoc/>
		public override IEnumerator<T> GetEnumerator() => Left.Concat(Right).GetEnumerator();
	}
}
