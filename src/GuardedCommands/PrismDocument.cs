using System.IO;
using Modest.Modularity;

namespace Modest.GuardedCommands
{
	/// <summary>
	/// A guarded-command model as PRISM model and properties files.
	/// </summary>
	sealed class PrismDocument : IDocument
	{
		readonly GuardedCommandsModel model;

		public PrismDocument(GuardedCommandsModel model)
		{
			this.model = model;
		}

		public string Name => model.OriginalDocument?.Name;

		public bool Save(Stream[] streams, string[] names, OperationState operationState, IErrorHandler errors)
		{
			throw new System.NotImplementedException();
		}
	}
}
