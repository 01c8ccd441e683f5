namespace Modest.Executables.Mcpta
{
    using Modest.Automaton;
    using Modest.Collections;
    using Modest.GuardedCommands;
    using Modest.Graphs;
    using Modest.Modularity;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using Modest.Executables;

    [Export(typeof(IComponent))]
    public sealed class McptaAnalysisToolchain
        : AnalysisToolchain<McptaAnalysisParameters>
    {
        public override Guid Id
        {
            get
            {
                return this.id;
            }
        }

        public override string Name
        {
            get
            {
                return "mcpta";
            }
        }

        /// <summary>
        /// A description of what the component does.
        /// </summary>
        public override string Description
        {
            get
            {
                return "Model checking of PTA using PRISM";
            }
        }

        public override Guid AnalysisEngine
        {
            get
            {
                return this.prismAnalysisEngineId;
            }
        }

        protected override IEnumerable<IExperimentParameter> GetExperimentParameters(McptaAnalysisParameters analysisParameters, IModel model)
        {
            var m = model as NSHAModel;

            // The type test comes after the cast, so a null or foreign model is rejected here
            // before m is used.
            if (!(model is NSHAModel))
            {
                throw new ArgumentException();
            }

            return m.Parameters;
        }

        protected override IAnalysisResults Analyze(
            McptaAnalysisParameters parameters
            , IModel model
            , IEnumerable<IExperiment> modelParameters
            , OperationState operationState
            , IErrorHandler errors
            )
        {
            // Progress is split with weight 1 for the transformation chain and 99 for the analyses
            // that follow.
            var states = operationState.Bind(1, 99);

            var m = model as NSHAModel;

            if (m == null)
            {
                throw new ArgumentException();
            }

            // Invalid experiments are reported at the model's document, and the analysis then
            // stops with null.
            if (!m.CheckExperiments(modelParameters, errors.GetLocationErrorHandler(new DocumentLocation(m.OriginalDocument), this.Id)))
            {
                return null;
            }

            // mcpta's digital clocks conversion is used only for a PTA and turns it into an MDP; with
            // PRISM's digital clocks, games or an MDP the clock check is chosen below and the model
            // type passes through unchanged.
            var transformDigclocks = parameters.PTAMethod == PTAAnalysisMethod.McptaDigitalClocks && parameters.ModelType == ModelType.PTA;

            // The steps run in the listed order. When FlattenModel is false the flattening step is
            // Guid.Empty, so the chain passes straight from localising variables to encoding
            // locations.
            var method = new TransformationGraph(
                new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278"),                                                      // Apply experiments
                new Guid("420D1820-C184-4B9C-AD1C-FE9345479D28"),                                                      // Inline constants
                new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC"),                                                      // Localise variables
                parameters.FlattenModel ? new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7") : Guid.Empty,               // Flatten network
                new Guid("9DC5DBF0-56BD-4F2E-B765-1BF3B2E25C2E"),                                                      // Encode locations
                new Guid("5D060603-BFC5-4279-A99D-B9D5BA5778C4"),                                                      // Split model according to property type
                transformDigclocks ? new Guid("874497E4-F535-4EA1-B13E-54B5E59C3F22") : new Guid("68E38D92-14C1-4774-AEB7-3CEAD9E3822D"),             // Digital clocks or clock check
                new Guid("10D9051D-FA26-468F-B138-60F26C729037"),
                new Guid("BEB903AA-B2DE-46FD-A4A6-E5CB8555449E")
                );

            // The getter returns the default parameter object of each step by its id. Properties
            // are set by name through reflection, so a renamed property fails only at run time.
            var getter = method.GetDefaultParameters();
            // Model experiments
            getter(new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278")).GetType().GetProperty("Experiments").SetValue(getter(new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278")), modelParameters.ToArray(), null);

            // Prism engine
            getter(new Guid("5D060603-BFC5-4279-A99D-B9D5BA5778C4")).GetType().GetProperty("PrismEngine").SetValue(getter(new Guid("5D060603-BFC5-4279-A99D-B9D5BA5778C4")), GetPrismEngine(parameters), null);

            // Model type
            getter(new Guid("BEB903AA-B2DE-46FD-A4A6-E5CB8555449E")).GetType().GetProperty("ModelType").SetValue(getter(new Guid("BEB903AA-B2DE-46FD-A4A6-E5CB8555449E")), transformDigclocks ? ModelType.MDP : parameters.ModelType, null);

            // The result holds one model per experiment and property group.
            var result = method.Execute(m, getter, states[0], errors);

            if (result == null)
            {
                return null;
            }

            var analysisEngine =
                (IAnalysisEngine)Modest.Modularity.Components.Instance.GetRequired(this.prismAnalysisEngineId);

            var analysisParameters = GetPrismAnalysisParameters(parameters, analysisEngine);

            // Progress is split evenly over the produced models, and each model's share is split
            // again into restriction checking (1) and analysis (99).
            var analysisStates = states[1].Bind(result.Length);

            var results = new LinkedList<Tuple<IModel, IAnalysisResults>>();

            // Analyze models ..
            for (var k = 0; k < result.Length; k++)
            {
                var restrictionsStates = analysisStates[k].Bind(1, 99);

                // Go through the applicable restrictions and check the models
                if (analysisEngine.GetRestrictions(analysisParameters).CheckRestrictions(result[k], restrictionsStates[0], errors))
                {
                    // Experiments are already injected into the model by the chain, so the engine
                    // gets an empty experiment list.
                    var analysisResult = analysisEngine.Analyze(analysisParameters, result[k], new IExperiment[0],
                        restrictionsStates[1], errors);

                    if (analysisResult != null)
                    {
                        // Remember successful analyses
                        results.AddLast(Tuple.Create(result[k], analysisResult));
                    }
                }
            }

            // With no successful analysis at all there is nothing to group, and the caller gets
            // null just as for a failed transformation.
            if (results.Count == 0)
            {
                return null;
            }

            var experimentResults = new Dictionary<IExperiment, LinkedList<IDataSet>>();

            // Group results from analyses of models resulting from the same experiment and collect
            // all of those data sets
            foreach (var r in results)
            {
                var m2 = r.Item1;
                var analysisResult = r.Item2;

                // Get the model's single data set (the engine analyses
                // each model once, with the empty experiment).
                var dataSet = analysisResult.Results.DataSets.First();

                // Get experiment the model relates to
                var experiment =
                    m2.Tags.OfType<IExperiment>().FirstOrDefault() ?? new Experiment();

                if (!experimentResults.ContainsKey(experiment))
                {
                    experimentResults.Add(experiment, new LinkedList<IDataSet>());
                }

                // Several models tagged with the same experiment have their data sets appended to
                // one list, in the order the models were analysed.
                experimentResults[experiment].AddAll(dataSet.DataSets);
            }

            // Collect data sets in a data set per experiment
            return new AnalysisResults(
                m.OriginalDocument
                , new DataSet(
                    experimentResults.Keys.SelectArray(
                        experiment => new DataSet(
                            experiment
                            , experimentResults[experiment].ToArray())))
                );
        }

        private static IParameterObject GetPrismAnalysisParameters(McptaAnalysisParameters parameters, IAnalysisEngine analysisEngine)
        {
            var analysisParameters = analysisEngine.GetDefaultAnalysisParameters();

            // The engine aborts on deadlocks or timelocks unless the user chose to ignore them.
            analysisParameters.GetType().GetProperty("AbortOnDeadlockTimelock").SetValue(analysisParameters, !parameters.IgnoreDeadlockTimelock, null);
            analysisParameters.GetType().GetProperty("PrismEngine").SetValue(analysisParameters, GetPrismEngine(parameters), null);

            return analysisParameters;
        }

        private static Modest.Engines.Prism.PrismEngines GetPrismEngine(McptaAnalysisParameters parameters)
        { 
            // Games excludes every other flag. Otherwise DigitalClocks and the Hybrid or MTBDD
            // choice are OR-ed together as flags, and 0 leaves the engine's default. For example,
            // PRISM's digital clocks with Mtbdd gives DigitalClocks | MTBDD.
            return parameters.PTAMethod == PTAAnalysisMethod.Games ? Modest.Engines.Prism.PrismEngines.Games : (
                (parameters.PTAMethod == PTAAnalysisMethod.PrismDigitalClocks ? Modest.Engines.Prism.PrismEngines.DigitalClocks : 0 )
                | (parameters.PrismEngine == PrismAnalysisEngine.Hybrid ? Modest.Engines.Prism.PrismEngines.Hybrid : (parameters.PrismEngine == PrismAnalysisEngine.Mtbdd ? Modest.Engines.Prism.PrismEngines.MTBDD : 0))
                );
        }

        private readonly Guid id = new Guid("D53B1EBD-39C1-4BD8-AA97-CCC74A05544B");
        private readonly Guid prismAnalysisEngineId = new Guid("9F4D1CFF-C2E2-4ABE-85C7-0D1DC9C97572");
        private readonly Guid nstaModellingFormalismId = new Guid("628230BA-EEC7-4C5B-A94B-BA05B96A854A");
    }
}
