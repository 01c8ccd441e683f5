using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Modest.Modularity
{
	/// <summary>
	/// A document a model is read from or written to.
	/// </summary>
	public interface IDocument
	{
		/// <summary>The document's name.</summary>
		string Name { get; }
		/// <summary>Writes the document to the streams.</summary>
		bool Save(Stream[] streams, string[] names, OperationState operationState, IErrorHandler errors);
	}

	/// <summary>
	/// A property of a model.
	/// </summary>
	public interface IProperty
	{
		/// <summary>The property's name.</summary>
		string Name { get; }
	}

	/// <summary>
	/// A model in some formalism.
	/// </summary>
	public interface IModel
	{
		/// <summary>The document the model was read from.</summary>
		IDocument OriginalDocument { get; }
		/// <summary>The restrictions the model satisfies.</summary>
		IEnumerable<Guid> Restrictions { get; }
		/// <summary>The tags: strings and the experiment.</summary>
		IEnumerable<object> Tags { get; }
		/// <summary>The properties.</summary>
		IEnumerable<IProperty> Properties { get; }
		/// <summary>Converts the model to a document.</summary>
		IDocument ToDocument(IParameterObject parameters, OperationState operationState, IErrorHandler errors);
	}

	/// <summary>
	/// Base class of models.
	/// </summary>
	public abstract class Model : IModel
	{
		/// <summary>Creates a model.</summary>
		protected Model(IDocument originalDocument, IEnumerable<Guid> restrictions, IEnumerable<object> tags)
		{
			OriginalDocument = originalDocument;
			Restrictions = (restrictions ?? Enumerable.Empty<Guid>()).ToArray();
			Tags = (tags ?? Enumerable.Empty<object>()).ToArray();
		}

		/// <inheritdoc/>
		public IDocument OriginalDocument { get; }
		/// <inheritdoc/>
		public IEnumerable<Guid> Restrictions { get; }
		/// <inheritdoc/>
		public IEnumerable<object> Tags { get; }
		/// <inheritdoc/>
		public abstract IEnumerable<IProperty> Properties { get; }
		/// <inheritdoc/>
		public abstract IDocument ToDocument(IParameterObject parameters, OperationState operationState, IErrorHandler errors);

		/// <summary>Joins a model's tags with ", ".</summary>
		public static string FormatTags(IModel model, CultureInfo culture, bool omitExperiments)
		{
			return string.Join(", ", model.Tags.Where(t => t is string || (!omitExperiments && t is IExperiment))
				.Select(t => t is IExperiment e ? e.ToString(culture) : (string)t));
		}
	}
}
