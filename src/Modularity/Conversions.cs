using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Modest.Modularity
{
	/// <summary>
	/// Reads models from input files.
	/// </summary>
	public interface IInputToolchain : IComponent
	{
		/// <summary>The file extensions this toolchain reads, with the dot.</summary>
		IEnumerable<string> FileExtensions { get; }
		/// <summary>The default input parameters.</summary>
		IParameterObject GetDefaultInputParameters();
		/// <summary>Reads a model from the streams; null after reporting errors.</summary>
		IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> names, OperationState operationState, IErrorHandler errors);
	}

	/// <summary>
	/// A conversion of models from one formalism to another.
	/// </summary>
	public interface IModelConversion : IComponent
	{
		/// <summary>The default parameters.</summary>
		IParameterObject GetDefaultParameters();
		/// <summary>Converts a model; null after reporting errors.</summary>
		IModel[] Convert(IParameterObject conversionParameters, IModel model, OperationState operationState, IErrorHandler errors);
	}

	/// <summary>
	/// Base class of model conversions.
	/// </summary>
	public abstract class ModelConversion<TModel, TParams> : IModelConversion
		where TModel : class, IModel
		where TParams : class, IParameterObject, new()
	{
		/// <inheritdoc/>
		public abstract Guid Id { get; }
		/// <inheritdoc/>
		public abstract string Name { get; }
		/// <summary>The formalism of the source models.</summary>
		public abstract Guid SourceFormalism { get; }
		/// <summary>The formalism of the target models.</summary>
		public abstract Guid TargetFormalism { get; }
		/// <summary>The restrictions a source model must satisfy.</summary>
		public abstract IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters);
		/// <summary>The restrictions the target models satisfy.</summary>
		public abstract IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters);

		/// <inheritdoc/>
		public IParameterObject GetDefaultParameters() => new TParams();

		/// <inheritdoc/>
		public IModel[] Convert(IParameterObject conversionParameters, IModel model, OperationState operationState, IErrorHandler errors)
		{
			if (!(model is TModel source))
				throw new ArgumentException("Unexpected model type.", nameof(model));
			return Convert((TParams)conversionParameters ?? new TParams(), source, operationState, errors);
		}

		/// <summary>Converts a model; null after reporting errors.</summary>
		protected abstract IModel[] Convert(TParams conversionParameters, TModel model, OperationState operationState, IErrorHandler errors);
	}

	/// <summary>
	/// A chain of conversions, applied in order.
	/// </summary>
	public sealed class TransformationGraph
	{
		readonly Guid[] ids;

		/// <summary>Creates the chain; Guid.Empty entries are skipped.</summary>
		public TransformationGraph(params Guid[] ids)
		{
			this.ids = ids.Where(id => id != Guid.Empty).ToArray();
		}

		/// <summary>A getter giving each conversion's parameter object, the same one on every call.</summary>
		public Func<Guid, IParameterObject> GetDefaultParameters()
		{
			var parameters = ids.Distinct().ToDictionary(id => id, id => Conversion(id).GetDefaultParameters());
			return id => parameters[id];
		}

		/// <summary>Applies the conversions to every model so far; null when a conversion fails.</summary>
		public IModel[] Execute(IModel model, Func<Guid, IParameterObject> parameters, OperationState operationState, IErrorHandler errors)
		{
			var steps = operationState.Bind(ids.Length);
			var models = new[] { model };
			for (int k = 0; k < ids.Length; k++)
			{
				var conversion = Conversion(ids[k]);
				steps[k].Status = conversion.Name + "...";
				var next = new List<IModel>();
				foreach (var source in models)
				{
					if (operationState.CancellationToken.IsCancellationRequested)
						return null;
					var converted = conversion.Convert(parameters(ids[k]), source, steps[k], errors);
					if (converted == null)
						return null;
					next.AddRange(converted);
				}
				models = next.ToArray();
				steps[k].MarkCompleted();
			}
			return models;
		}

		static IModelConversion Conversion(Guid id) => (IModelConversion)Components.Instance.GetRequired(id);
	}
}
