using System;
using System.Collections.Generic;
using System.Linq;

namespace Modest.Modularity
{
	/// <summary>
	/// Analyses models with an engine.
	/// </summary>
	public interface IAnalysisToolchain : IComponent
	{
		/// <summary>What the toolchain does.</summary>
		string Description { get; }
		/// <summary>The id of the engine used.</summary>
		Guid AnalysisEngine { get; }
		/// <summary>The open parameters of a model.</summary>
		IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject analysisParameters, IModel model);
		/// <summary>Analyses a model for each experiment.</summary>
		IAnalysisResults Analyze(IParameterObject parameters, IModel model, IEnumerable<IExperiment> modelParameters, OperationState operationState, IErrorHandler errors);
	}

	/// <summary>
	/// Base class of analysis toolchains.
	/// </summary>
	public abstract class AnalysisToolchain<TParams> : IAnalysisToolchain where TParams : class, IParameterObject
	{
		/// <inheritdoc/>
		public abstract Guid Id { get; }
		/// <inheritdoc/>
		public abstract string Name { get; }
		/// <inheritdoc/>
		public abstract string Description { get; }
		/// <inheritdoc/>
		public abstract Guid AnalysisEngine { get; }
		/// <summary>The open parameters of a model.</summary>
		protected abstract IEnumerable<IExperimentParameter> GetExperimentParameters(TParams analysisParameters, IModel model);
		/// <summary>Analyses a model for each experiment.</summary>
		protected abstract IAnalysisResults Analyze(TParams parameters, IModel model, IEnumerable<IExperiment> modelParameters, OperationState operationState, IErrorHandler errors);

		IEnumerable<IExperimentParameter> IAnalysisToolchain.GetExperimentParameters(IParameterObject analysisParameters, IModel model)
			=> GetExperimentParameters((TParams)analysisParameters, model);

		IAnalysisResults IAnalysisToolchain.Analyze(IParameterObject parameters, IModel model, IEnumerable<IExperiment> modelParameters, OperationState operationState, IErrorHandler errors)
			=> Analyze((TParams)parameters, model, modelParameters, operationState, errors);
	}

	/// <summary>
	/// An engine that analyses models.
	/// </summary>
	public interface IAnalysisEngine : IComponent
	{
		/// <summary>The engine's own settings.</summary>
		IParameterObject EngineParameters { get; }
		/// <summary>New default analysis parameters.</summary>
		IParameterObject GetDefaultAnalysisParameters();
		/// <summary>The restrictions a model must satisfy.</summary>
		IEnumerable<Guid> GetRestrictions(IParameterObject analysisParameters);
		/// <summary>Analyses a model for each experiment, or once when none is given.</summary>
		IAnalysisResults Analyze(IParameterObject analysisParameters, IModel model, IEnumerable<IExperiment> modelParameters, OperationState operationState, IErrorHandler errors);
	}

	/// <summary>
	/// Base class of analysis engines.
	/// </summary>
	public abstract class AnalysisEngine<TModel, TEngineParams, TAnalysisParams> : IAnalysisEngine
		where TModel : class, IModel
		where TEngineParams : class, IParameterObject, new()
		where TAnalysisParams : class, IParameterObject, new()
	{
		/// <inheritdoc/>
		public abstract Guid Id { get; }
		/// <inheritdoc/>
		public abstract string Name { get; }
		/// <summary>The formalism of the models analysed.</summary>
		public abstract Guid ModellingFormalism { get; }
		/// <summary>The engine's own settings.</summary>
		public TEngineParams EngineParameters { get; } = new TEngineParams();
		IParameterObject IAnalysisEngine.EngineParameters => EngineParameters;
		/// <summary>The status shown while analysing.</summary>
		protected abstract string AnalysisStatusString { get; }
		/// <summary>The restrictions a model must satisfy.</summary>
		protected abstract IEnumerable<Guid> GetRestrictions(TAnalysisParams analysisParameters);
		/// <summary>The open parameters of a model.</summary>
		protected abstract IEnumerable<IExperimentParameter> GetExperimentParameters(TAnalysisParams analysisParameters, TModel model);
		/// <summary>Analyses a model for each experiment.</summary>
		protected abstract IAnalysisResults Analyze(TAnalysisParams analysisParams, TModel model, IEnumerable<IExperiment> modelParameters, OperationState operationState, IErrorHandler errors);

		/// <inheritdoc/>
		public IParameterObject GetDefaultAnalysisParameters() => new TAnalysisParams();

		/// <inheritdoc/>
		public IEnumerable<Guid> GetRestrictions(IParameterObject analysisParameters) => GetRestrictions((TAnalysisParams)analysisParameters);

		/// <inheritdoc/>
		public IAnalysisResults Analyze(IParameterObject analysisParameters, IModel model, IEnumerable<IExperiment> modelParameters, OperationState operationState, IErrorHandler errors)
		{
			operationState.Status = AnalysisStatusString;
			if (modelParameters == null || !modelParameters.Any())
				modelParameters = new IExperiment[] { new Experiment() };
			return Analyze((TAnalysisParams)analysisParameters, (TModel)model, modelParameters, operationState, errors);
		}
	}

	/// <summary>
	/// Restriction checks.
	/// </summary>
	public static class Restrictions
	{
		/// <summary>True when the model carries every restriction, else reports the one missing.</summary>
		public static bool CheckRestrictions(this IEnumerable<Guid> restrictions, IModel model, OperationState operationState, IErrorHandler errors)
		{
			try
			{
				foreach (var restriction in restrictions)
				{
					if (!model.Restrictions.Contains(restriction))
					{
						errors.GetLocationErrorHandler(new DocumentLocation(model.OriginalDocument), restriction)(string.Empty, "The model does not satisfy restriction " + restriction + ".", Severity.Error);
						return false;
					}
				}
				return true;
			}
			finally
			{
				operationState.MarkCompleted();
			}
		}
	}
}
