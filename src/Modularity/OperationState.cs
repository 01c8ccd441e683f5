using System;
using System.Linq;
using System.Threading;

namespace Modest.Modularity
{
	/// <summary>
	/// Tracks the progress and status of an operation and carries its cancellation token.
	/// </summary>
	public sealed class OperationState
	{
		readonly OperationState parent;
		OperationState[] children;
		float[] weights;
		float progress;
		string status;
		bool completed;

		/// <summary>Creates the state of a whole operation.</summary>
		public OperationState(CancellationToken cancellationToken, int updateIntervalMs)
		{
			CancellationToken = cancellationToken;
			UpdateInterval = updateIntervalMs;
		}

		OperationState(OperationState parent)
		{
			this.parent = parent;
			CancellationToken = parent.CancellationToken;
			UpdateInterval = parent.UpdateInterval;
		}

		/// <summary>The token that cancels the operation.</summary>
		public CancellationToken CancellationToken { get; }

		/// <summary>How often, in milliseconds, a display of the state updates.</summary>
		public int UpdateInterval { get; }

		/// <summary>Raised on the whole operation's state when it is completed.</summary>
		public event EventHandler Completed;

		/// <summary>The status text; a child's status shows as the whole operation's.</summary>
		public string Status
		{
			get { return status; }
			set
			{
				status = value;
				if (parent != null)
					parent.Status = value;
			}
		}

		/// <summary>The progress from 0 to 1; bound children roll up by weight.</summary>
		public float Progress
		{
			get
			{
				if (completed)
					return 1f;
				if (children == null)
					return progress;
				return children.Select((c, i) => c.Progress * weights[i]).Sum() / Math.Max(weights.Sum(), float.Epsilon);
			}
			set { progress = value; }
		}

		/// <summary>Splits the operation into equal steps.</summary>
		public OperationState[] Bind(int count) => Bind(Enumerable.Repeat(1f, count).ToArray());

		/// <summary>Splits the operation into steps of the given weights.</summary>
		public OperationState[] Bind(params float[] weights)
		{
			this.weights = weights;
			children = weights.Select(w => new OperationState(this)).ToArray();
			return children;
		}

		/// <summary>Marks the operation as completed.</summary>
		public void MarkCompleted()
		{
			completed = true;
			if (parent == null)
				Completed?.Invoke(this, EventArgs.Empty);
		}
	}
}
