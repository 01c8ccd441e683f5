using System;

namespace Modest.Modularity
{
	/// <summary>
	/// How serious a reported problem is.
	/// </summary>
	public enum Severity
	{
		Error,
		Warning
	}

	/// <summary>
	/// A place that a problem is reported at.
	/// </summary>
	public interface ILocation
	{
	}

	/// <summary>
	/// A whole document as location.
	/// </summary>
	public sealed class DocumentLocation : ILocation
	{
		/// <summary>Creates the location of a document.</summary>
		public DocumentLocation(IDocument document)
		{
			Document = document;
		}

		/// <summary>The document.</summary>
		public IDocument Document { get; }

		/// <summary>The document's name.</summary>
		public override string ToString() => Document?.Name ?? string.Empty;
	}

	/// <summary>Reports a problem of a component at a location.</summary>
	public delegate void ComponentErrorHandler(string code, string message, Severity severity, ILocation location);

	/// <summary>Reports a problem at a fixed location.</summary>
	public delegate void LocationErrorHandler(string code, string message, Severity severity);

	/// <summary>
	/// Hands out error handlers.
	/// </summary>
	public interface IErrorHandler
	{
		/// <summary>The handler for a component's problems.</summary>
		ComponentErrorHandler GetComponentErrorHandler(Guid componentId);
		/// <summary>The handler for a component's problems at one location.</summary>
		LocationErrorHandler GetLocationErrorHandler(ILocation location, Guid componentId);
	}
}
