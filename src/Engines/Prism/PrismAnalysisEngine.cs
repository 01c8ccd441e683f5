/*
 * Checks guarded-commands models with the external PRISM tool, running PRISM once for each
 * experiment, where an experiment assigns values to constants left undefined in the model. Analyze
 * first rejects PTA models paired with the Sparse, Hybrid or MTBDD engines. It then adds an
 * explicit global-time clock when the digital-clocks engine needs one. For each experiment it
 * renders the model to a document, saves it to a temporary model file and a temporary properties
 * file, runs PRISM, and collects the resulting data set. EngineParams holds the PRISM and Java
 * executable paths, with defaults read from configuration. When a path is not set, LocatePrism and
 * LocateJava search for the program.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Modest.Configuration;
using Modest.Expressions;
using Modest.GuardedCommands;
using Modest.Modularity;

namespace Modest.Engines.Prism
{
    /// <summary>
    /// An analysis engine implementation that feeds GuardedCommandsModels to PRISM.
    /// </summary>
    [Export(typeof(IComponent))]
    public sealed class PrismAnalysisEngine : AnalysisEngine<GuardedCommandsModel, PrismAnalysisEngine.EngineParams, PrismAnalysisEngine.AnalysisParams>
    {
        /// <summary>
        /// Returned by Id and used in Analyze to obtain this component's error handler, so every
        /// PRISM diagnostic is reported under this identity.
        /// </summary>
        readonly Guid id = new Guid("9F4D1CFF-C2E2-4ABE-85C7-0D1DC9C97572");
        /// <summary>
        /// Returned by ModellingFormalism, so only models of the guarded-commands formalism with
        /// this identifier are routed to this engine.
        /// </summary>
        readonly Guid guardedCommandsModellingFormalism = new Guid("EA4793C4-690D-46D1-8329-6E4D65065C24");

        #region Nested classes
        /// <summary>
        /// Holds the analysis parameters for model-checking with PRISM.
        /// </summary>
        [Serializable]
        public sealed class AnalysisParams : PrismEngineParameters
        {
            /// <summary>
            /// An empty parameter collection.
            /// </summary>
            public AnalysisParams()
            {
            }

            /// <summary>
            /// Copy constructor.
            /// </summary>
            /// <param name="other">The instance to copy.</param>
            public AnalysisParams(AnalysisParams other)
                : base(other)
            {
            }

            /// <summary>
            /// Deserialization constructor.
            /// </summary>
            /// <param name="information">Serialization information.</param>
            /// <param name="context">Streaming context.</param>
            public AnalysisParams(SerializationInfo information, StreamingContext context)
                : base(information, context)
            {
                // The base constructor restores the inherited PRISM settings first, and this line
                // then restores the one value this class adds. The key must match the one written
                // in GetObjectData.
                this.abortOnDeadlockTimelock = information.GetBoolean("abortOnDeadlockTimelock");
            }

            /// <summary>
            /// See base documentation.
            /// </summary>
            public override void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                // Base data is written first so that the inherited settings are stored next to the
                // flag under their own keys.
                base.GetObjectData(info, context);
                info.AddValue("abortOnDeadlockTimelock", this.abortOnDeadlockTimelock);
            }

            /// <summary>
            /// See base documentation.
            /// </summary>
            public override void Load(IParameterObject parameters)
            {
                if (parameters == null)
                    throw new ArgumentNullException("parameters");
                // Only another AnalysisParams can be loaded. Any other parameter object raises
                // ArgumentException before anything is changed, so a failed Load leaves this
                // instance untouched.
                var other = parameters as AnalysisParams;
                if (other == null)
                    throw new ArgumentException();

                // The flag is assigned through the property rather than the field, so a change
                // notification is raised only when the loaded value differs.
                base.Load(parameters);
                this.AbortOnDeadlockTimelock = other.abortOnDeadlockTimelock;
            }

            /// <summary>
            /// See base documentation.
            /// </summary>
            public override object Clone()
            {
                return new AnalysisParams(this);
            }

            /// <summary>
            /// Defaults to true, which makes PRISM abort on a deadlock or timelock. Analyze passes
            /// the negation of this flag to PrismJob.
            /// </summary>
            bool abortOnDeadlockTimelock = true;

            /// <summary>
            /// Abort on deadlock or timelock.
            /// </summary>
            [Browsable(true), Category(""), Description("Abort on deadlock or timelock."), DefaultValue(true)]
            public bool AbortOnDeadlockTimelock
            {
                get { return this.abortOnDeadlockTimelock; }
                set
                {
                    // The equality check suppresses notifications when the value is unchanged.
                    // Setting true twice raises one event at most.
                    if (this.abortOnDeadlockTimelock != value)
                    {
                        this.abortOnDeadlockTimelock = value;
                        OnPropertyChanged("AbortOnDeadlockTimelock");
                    }
                }
            }
        }

        /// <summary>
        /// Holds the engine parameters for model-checking with Prism.
        /// </summary>
        [Serializable]
        public sealed class EngineParams : ParameterObject
        {
            /// <summary>
            /// These hold the configured default paths. GetObjectData compares the current
            /// executables against them, so a path equal to the default is not persisted.
            /// </summary>
            string defaultPrismPath;
            string defaultJavaPath;
            /// <summary>
            /// This mode's default parameters.
            /// </summary>
            public EngineParams()
            {
                // Any failure while reading the "Externals" configuration is swallowed. Both
                // executables then stay null, and Analyze falls back to LocatePrism and
                // LocateJava.
                try
                {
                    var configuration = Configuration.Configuration.Get("Externals");
                    this.defaultPrismPath = configuration["prism-path"];
                    this.defaultJavaPath = configuration["java-path"];
                    // An empty or missing configuration entry leaves the executable null rather
                    // than pointing it at an empty path.
                    this.prismExecutable = string.IsNullOrEmpty(this.defaultPrismPath) ? null : new FileInfo(this.defaultPrismPath);
                    this.javaExecutable = string.IsNullOrEmpty(this.defaultJavaPath) ? null : new FileInfo(this.defaultJavaPath);
                }
                catch
                { }
            }

            /// <summary>
            /// Copy constructor.
            /// </summary>
            /// <param name="other">The instance to copy.</param>
            public EngineParams(EngineParams other) : base(other)
            { }


            /// <summary>
            /// Deserialization constructor.
            /// </summary>
            /// <param name="information">Serialization information.</param>
            /// <param name="context">Streaming context.</param>
            public EngineParams(SerializationInfo information, StreamingContext context)
                : base(information, context)
            {
                // The defaults are re-read from configuration on deserialization, so a stored null
                // path picks up whatever the configuration says at load time, not the default that
                // applied when the data was saved.
                var configuration = Configuration.Configuration.Get("Externals");
                this.defaultPrismPath = configuration["prism-path"];
                this.defaultJavaPath = configuration["java-path"];
                string prismPath = information.GetString("prismPath");
                string javaPath = information.GetString("javaPath");
                // A missing stored path falls back to the configured default. For example, a
                // stored null with a configured "prism-path" of /opt/prism/bin/prism gives an
                // executable at that path. If both are empty, the executable stays null.
                if (string.IsNullOrEmpty(prismPath))
                    prismPath = this.defaultPrismPath;
                if (string.IsNullOrEmpty(javaPath))
                    javaPath = this.defaultJavaPath;
                this.prismExecutable = string.IsNullOrEmpty(prismPath) ? null : new FileInfo(prismPath);
                this.javaExecutable = string.IsNullOrEmpty(javaPath) ? null : new FileInfo(javaPath);
            }

            /// <summary>
            /// See base documentation.
            /// </summary>
            public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            {
                // A path is stored only when it differs from the configured default, compared
                // case-insensitively. Otherwise null is stored, and the deserialization
                // constructor replaces it with the current default.
                info.AddValue("prismPath", this.prismExecutable == null || string.Equals(this.prismExecutable.FullName, this.defaultPrismPath, StringComparison.OrdinalIgnoreCase) ? null : this.prismExecutable.FullName);
                info.AddValue("javaPath", this.javaExecutable == null || string.Equals(this.javaExecutable.FullName, this.defaultJavaPath, StringComparison.OrdinalIgnoreCase) ? null : this.javaExecutable.FullName);
            }

            /// <summary>
            /// See base documentation.
            /// </summary>
            public override void Load(IParameterObject parameters)
            {
                if (parameters == null)
                    throw new ArgumentNullException("parameters");
                var other = parameters as EngineParams;
                if (other == null)
                    throw new ArgumentException();

                // Assigning through the properties fires OnPropertyChanged, which refreshes the
                // "could not be found" validation messages for the loaded files.
                this.PrismExecutable = other.prismExecutable;
                this.JavaExecutable = other.javaExecutable;
            }

            /// <summary>
            /// See base documentation.
            /// </summary>
            public override object Clone()
            {
                return new EngineParams(this);
            }

            FileInfo prismExecutable;

            /// <summary>
            /// PRISM executable.
            /// </summary>
            [Browsable(true), Category(""), DisplayName("PRISM executable"), Description("The PRISM executable file (prism.bat on Windows).")]
            public FileInfo PrismExecutable
            {
                get { return this.prismExecutable; }
                set
                {
                    // This compares references, so assigning a different FileInfo object for the
                    // same path still counts as a change and re-runs the existence check.
                    if (!ReferenceEquals(this.prismExecutable, value))
                    {
                        this.prismExecutable = value;
                        OnPropertyChanged("PrismExecutable");
                    }
                }
            }

            FileInfo javaExecutable;

            /// <summary>
            /// Java executable.
            /// </summary>
            [Browsable(true), Category(""), DisplayName("Java executable"), Description("The Java executable file (java.exe on Windows).")]
            public FileInfo JavaExecutable
            {
                get { return this.javaExecutable; }
                set
                {
                    if (!ReferenceEquals(this.javaExecutable, value))
                    {
                        this.javaExecutable = value;
                        OnPropertyChanged("JavaExecutable");
                    }
                }
            }

            /// <summary>
            /// See base documentation.
            /// </summary>
            protected override void OnPropertyChanged(string propertyName)
            {
                base.OnPropertyChanged(propertyName);
                // Each executable property has a validation message stored through the indexer.
                // The message is set when a file is given but does not exist, and cleared with
                // null otherwise.
                if (propertyName == "PrismExecutable")
                {
                    // A null executable is not flagged as an error, because Analyze then searches
                    // for the program instead.
                    if (this.prismExecutable != null && !this.prismExecutable.Exists)
                        this["PrismExecutable"] = "Specified PRISM executable could not be found.";
                    else
                        this["PrismExecutable"] = null;
                }
                else if (propertyName == "JavaExecutable")
                {
                    if (this.javaExecutable != null && !this.javaExecutable.Exists)
                        this["JavaExecutable"] = "Specified Java executable could not be found.";
                    else
                        this["JavaExecutable"] = null;
                }
            }
        }
        #endregion

        #region Binding / open methods
        /// <summary>
        /// Returns a view of this model in a string format, used for displaying progress.
        /// </summary>
        protected override string AnalysisStatusString
        {
            get { return "Analyzing with PRISM..."; }
        }

        /// <summary>
        /// The analysis method.
        /// </summary>
        /// <param name="analysisParams">Storage for analysis parameters, in case analysis may obtain them.</param>
        /// <param name="gcModel">The model to be analyzed.</param>
        /// <param name="modelParameters">The list of parameter combinations in which the model is to be analyzed.</param>
        /// <param name="operationState">The operation state to report progress and to check for cancellation.</param>
        /// <param name="errors">An error handler.</param>
        /// <returns>An IAnalysisResults summarizing the results.</returns>
        protected override IAnalysisResults Analyze(AnalysisParams analysisParams, GuardedCommandsModel gcModel, IEnumerable<IExperiment> modelParameters, OperationState operationState, IErrorHandler errors)
        {
            // All PRISM messages and warnings below are reported through this handler, tagged with
            // the engine's id and a location pointing at the model's original document.
            var ceh = errors.GetComponentErrorHandler(id);
            var location = new DocumentLocation(gcModel.OriginalDocument);
            
            // PTA models are accepted only with PRISM's PTA engines. For the three symbolic or
            // sparse engines an error is reported and the operation is completed immediately, so
            // no progress state is left open.
            if (gcModel.Model.Type == ModelType.PTA)
            {
                if (analysisParams.PrismEngine == PrismEngines.Sparse
                    || analysisParams.PrismEngine == PrismEngines.Hybrid
                    || analysisParams.PrismEngine == PrismEngines.MTBDD)
                {
                    ceh(string.Empty, "To analyze PTA models, use mcpta or one of PRISM's PTA engines (game-based or digital clocks).", Severity.Error, location);
                    operationState.MarkCompleted();
                    return null;
                }

            }

            // This must run before the loop. For digital-clocks analysis it may replace the model
            // with one that has an explicit GlobalTime clock module and rewritten properties, and
            // that rewritten model is the one rendered and passed to PRISM.
            gcModel = MakeGlobalTimeExplicit(gcModel, analysisParams.PrismEngine, ceh);
            
            // One progress sub-state per experiment. index below walks these in step with the
            // loop.
            var opStates = operationState.Bind(modelParameters.Count());
            
            var results = new LinkedList<IDataSet>();
            int index = 0;
            foreach (var parameters in modelParameters)
            {
                // Cancellation is checked only between experiments. A running PRISM job is not
                // interrupted here, and results gathered so far are still returned.
                if (operationState.CancellationToken.IsCancellationRequested)
                    break;

                // Make a string representation of this parameter set to use in the status message.
                string tag = parameters.ToString(CultureInfo.InvariantCulture);
                // The tag combines the experiment's values with the model's tags, joined by ", "
                // only when the first part is non-empty. For example, "N=3" and "a" give "N=3, a".
                tag = tag + (tag.Length == 0 ? string.Empty : ", ") + Modest.Modularity.Model.FormatTags(gcModel, CultureInfo.InvariantCulture, true);

                // The experiment's values are formatted into name/value strings before PRISM runs,
                // so they can be passed to it as constant definitions.
                var experiments = ExperimentToStrings(parameters);
                // Splits this experiment's progress into three sub-states. Index 0 covers
                // rendering the document, 1 covers saving the files, and 2 covers the PRISM run.
                var opState = opStates[index].Bind(1, 1, 98);
                opStates[index].Status = "Analyzing with PRISM" + (string.IsNullOrEmpty(tag) ? "..." : " (" + tag + ")...");

                // A failed rendering ends the whole loop, not just this experiment. It happens
                // before the try block, so no temporary files exist yet and index is not advanced.
                var doc = gcModel.ToDocument(null, opState[0], errors);
                if (doc == null)
                    break;

                // GetTempFileName creates an empty file on disk. That is why the File.Open calls
                // below can use FileMode.Truncate, which requires the file to exist.
                string modelFileName = Path.GetTempFileName();
                string propertiesFileName = Path.GetTempFileName();

                try
                {
                    // The document writes the model into the first stream and the properties into
                    // the second. If saving fails, continue skips this experiment, but the finally
                    // block still deletes both files and advances index.
                    using (var modelFile = File.Open(modelFileName, FileMode.Truncate, FileAccess.Write, FileShare.None))
                    using (var propertiesFile = File.Open(propertiesFileName, FileMode.Truncate, FileAccess.Write, FileShare.None))
                    if (!doc.Save(new Stream[] { modelFile, propertiesFile }, new string[] { modelFileName, propertiesFileName }, opState[1], errors))
                        continue;

                    // An explicitly configured executable takes priority. Otherwise the program is
                    // searched for on each run. On Windows LocatePrism may return null and
                    // LocateJava an empty string when nothing is found.
                    var prism = new PrismRunner(EngineParameters.PrismExecutable == null ? LocatePrism() : EngineParameters.PrismExecutable.FullName,
                        EngineParameters.JavaExecutable == null ? LocateJava() : EngineParameters.JavaExecutable.FullName);
                    // The job gets the saved file names, the model's properties, the chosen
                    // engine, the experiment's constants, and whether deadlocks or timelocks
                    // should be tolerated, which is the inverse of AbortOnDeadlockTimelock.
                    var job = new PrismJob(modelFileName, propertiesFileName, gcModel.Properties.ToArray(), analysisParams.PrismEngine, experiments, location,
                           !analysisParams.AbortOnDeadlockTimelock,
                           Modest.Modularity.Model.FormatTags(gcModel, CultureInfo.InvariantCulture, true));
                    // A null data set means PRISM produced no result. That experiment then
                    // contributes nothing, and any diagnostics go through ceh.
                    var dataSet = prism.RunPrism(job, opState[2], ceh);
                    if (dataSet != null)
                        results.AddLast(new DataSet(parameters, new IDataSet[] { dataSet }));
                }
                finally
                {
                    // Deletion errors are ignored separately for each file, so a locked model file
                    // does not prevent the properties file from being deleted or progress from
                    // being completed.
                    try
                    {
                        File.Delete(modelFileName);
                    }
                    catch
                    { }
                    try
                    {
                        File.Delete(propertiesFileName);
                    }
                    catch
                    { }
                    
                    // This runs on normal completion and after continue alike, which keeps
                    // opStates[index] aligned with the experiment being processed.
                    opStates[index].MarkCompleted();
                    ++index;
                }
            }
            
            // Null is returned when no experiment produced data, whether because of cancellation,
            // failures or an empty experiment list.
            if (results.Count > 0)
                return new AnalysisResults(gcModel.OriginalDocument, new DataSet(results.ToArray()));
            
            return null;
        }

        /// <summary>
        /// Prism apparently chokes on expressions referring to "GlobalTime", so we introduce a new clock in this
        /// case, called "GlobalTime", and substitute all occurences of the constant with this new variable.
        /// </summary>
        /// <param name="model">The model to process.</param>
        /// <param name="engine">The PRISM engine to analyze this model with.</param>
        /// <param name="ceh">An error handler to notify of warnings.</param>
        /// <returns>The processed model.</returns>
        GuardedCommandsModel MakeGlobalTimeExplicit(GuardedCommandsModel model, PrismEngines engine, ComponentErrorHandler ceh)
        {
            // The rewrite applies only when some property needs global time and the engine
            // includes the DigitalClocks flag, tested bitwise so that combined flag values also
            // match.
            var globalTimeProperties = model.Properties.Cast<Property>().Where(prop => prop.NeedsGlobalTime).ToArray();
            bool isDigitalClocks = (engine & PrismEngines.DigitalClocks) == PrismEngines.DigitalClocks;
            if (globalTimeProperties.Length > 0 && isDigitalClocks)
            {
                // Compute maximum constant referred to from our clock.
                var gtClock = new VariableSymbol(VariableSymbol.GlobalTime.Name, RealType.Instance, VariableSymbolTag.LocalVariable, VariableSymbol.GlobalTime.Location);
                // The largest constant each clock is compared against is collected from both the
                // initial-state expressions and the property expressions of the global-time
                // properties. The global-time entry becomes the new clock's horizon.
                var maximumValues = globalTimeProperties.Select(p => p.InitialStates).Concat(globalTimeProperties.Select(p => p.PropertyExpression)).GetMaximumClockValues(new Dictionary<VariableSymbol, Expression>());
                // Without a known horizon the model is returned unchanged after a warning located
                // at the first global-time property.
                if (maximumValues.ContainsKey(VariableSymbol.GlobalTime) == false || maximumValues[VariableSymbol.GlobalTime] == null)
                    ceh(string.Empty, "Could not determine the global time horizon for this model from its properties, PRISM may fail to analyse time-bounded reachability properties.", Severity.Warning, globalTimeProperties[0].Location);
                else
                {
                    var newLocation = globalTimeProperties[0].Location;
                    string newModuleName = "GlobalTime";
                    var newGlobalTimeClockRef = new VariableReference(gtClock, newLocation);
                    // The conjunction with false makes this guard never true, so the command can
                    // never fire. Its comparison keeps the horizon expression inside the new
                    // module.
                    var guard = new BooleanAnd(new GreaterThanOrEqual(newGlobalTimeClockRef, maximumValues[VariableSymbol.GlobalTime], newLocation), new BooleanValue(false, newLocation), newLocation);
                    // The module declares the new real-typed clock, which reuses GlobalTime's name
                    // and starts at 0. Its single silent command never fires, and it has a true
                    // invariant.
                    var newModule = new Module(newModuleName, new[] { new Command(Modest.Automaton.EdgeLabel.Silent, guard, new Update[0]) }, new[] { gtClock }, new Expression[] { new NumericValue(0, newLocation) }, new BooleanValue(true, newLocation));

                    // The new module is composed in parallel with the existing composition using
                    // an empty label set, so it synchronises with no other module.
                    var newMC = new Modest.Graphs.ParallelComposition<Module, Modest.Automaton.EdgeLabel>(
                            model.Model.ModuleComposition,
                            new Modest.Graphs.LeafComponent<Module, Modest.Automaton.EdgeLabel>(newModule),
                            new Modest.Automaton.EdgeLabel[] { });
                    var oldGlobalTimeClockRef = new VariableReference(VariableSymbol.GlobalTime, newLocation);
                    // Every expression equal to a reference to the built-in GlobalTime symbol is
                    // swapped for a reference to the new clock. Properties that do not mention it
                    // keep their expressions.
                    var newProperties = model.Properties.Cast<Property>().Select(prop => prop.Replace(exp => oldGlobalTimeClockRef.Equals(exp) ? newGlobalTimeClockRef : exp)).ToArray();
                    
                    // The rebuilt model keeps every other part of the original model: type,
                    // labels, constants, variables, initial values, types, functions and rewards.
                    // Only the composition and the properties change.
                    return new GuardedCommandsModel(new Modest.GuardedCommands.Model(model.Model.Type, newMC, model.Model.EdgeLabels, model.Model.Constants, model.Model.GlobalVariables, model.Model.InitialValues, model.Model.CustomTypes, model.Model.Functions, model.Model.Rewards, newProperties), null, model.OriginalDocument, model.Restrictions, model.Tags);
                }
            }

            // Reached when the engine is not digital clocks, no property needs global time, or the
            // horizon is unknown.
            return model;
        }

        static string LocatePrism()
        {
            // On Unix or Mac a failed lookup gives an empty string. On Windows a failed search
            // gives null.
            if (Utilities.IsRunningOnUnixOrMac)
                return Utilities.FindExecutableOnUnixOrMac("prism") ?? string.Empty;

            // Prism is most likely installed in C:\Program Files (x86). 
            // Assemble a list of all directories containing PRISM binaries and take the most recent one.
            string programFilesDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesDirectory86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            
            // Candidate "prism*" directories from both Program Files folders are merged into one
            // list, skipping a folder whose location is not defined.
            IEnumerable<string> dirs = Enumerable.Empty<string>();
            if (!string.IsNullOrEmpty(programFilesDirectory))
                dirs = dirs.Concat(Directory.EnumerateDirectories(programFilesDirectory, "prism*"));
            if (!string.IsNullOrEmpty(programFilesDirectory86))
                dirs = dirs.Concat(Directory.EnumerateDirectories(programFilesDirectory86, "prism*"));
            
            string[] prismDirs = dirs.ToArray();
            // After sorting, the list is scanned from the end, so the directory whose name sorts
            // last wins. For example, "prism-4.3" is tried before "prism-4.0".
            Array.Sort(prismDirs);
            // The first directory in that order that contains bin\prism.bat is used. A directory
            // without it is skipped.
            for (int k = prismDirs.Length - 1; k >= 0; --k)
            {
                string prismDir = prismDirs[k];
                string path = Path.Combine(prismDir, "bin\\prism.bat");
                if (File.Exists(path))
                    return path;
            }

            return null;
        }

        static string LocateJava()
        {
            if (Utilities.IsRunningOnUnixOrMac)
                return Utilities.FindExecutableOnUnixOrMac("java") ?? string.Empty;
            
            string path;
            
            // The 32-bit Program Files Java folder is searched before the native one.
            // Directory.Exists returns false for a null path, so a missing variable simply skips
            // this step.
            string programFilesDirectory = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            string pfjavaDir = programFilesDirectory == null ? null : Path.Combine(programFilesDirectory, "Java");
            if (Directory.Exists(pfjavaDir))
            {
                // Version directories are tried in descending name order, so the name that sorts
                // highest among those containing bin\java.exe is returned.
                foreach (var dir in Directory.EnumerateDirectories(pfjavaDir).OrderByDescending(s => s))
                {
                    path = Path.Combine(dir, "bin\\java.exe");
                    if (File.Exists(path))
                        return path;
                }
            }                

            string javaDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Java");
            if (Directory.Exists(javaDir))
            {
                foreach (var dir in Directory.EnumerateDirectories(javaDir).OrderByDescending(s => s))
                {
                    path = Path.Combine(dir, "bin\\java.exe");
                    if (File.Exists(path))
                        return path;
                }
            }

            // An empty string signals that no Java executable was found on Windows.
            return string.Empty;
        }

        #endregion

        /// <summary>
        /// Converts <see cref="IExperiment"/> to strings that can be passed as constant values to PRISM.
        /// </summary>
        /// <param name="experiment">The experiment.</param>
        /// <returns>An array of name/value tuples.</returns>
        private Tuple<string, string>[] ExperimentToStrings(IExperiment experiment)
        {
            // One name/value pair per experiment parameter, in the experiment's parameter order.
            // Each value is formatted by its parameter's type so PRISM can read it as a constant
            // definition.
            var result = new LinkedList<Tuple<string, string>>();
            foreach (string parameter in experiment.Parameters)
            {
                result.AddLast(Tuple.Create(parameter, experiment[parameter].Type.FormatValue(experiment[parameter].Value)));
            }

            return result.ToArray();
        }
        
        /// <summary>
        /// Gets a GUID identifying this component.
        /// </summary>
        public override Guid Id
        {
            get { return id; }
        }

        /// <summary>
        /// Gets a name displayed for this component.
        /// </summary>
        public override string Name
        {
            get { return "PRISM"; }
        }

        /// <summary>
        /// Gets a GUID identifying the modelling formalism compatible with this component.
        /// </summary>
        public override Guid ModellingFormalism
        {
            get { return guardedCommandsModellingFormalism; }
        }

        /// <summary>
        /// See base documentation.
        /// </summary>
        protected override IEnumerable<Guid> GetRestrictions(AnalysisParams analysisParameters)
        {
            // This engine imposes no restrictions on the models it accepts.
            yield break;
        }

        /// <summary>
        /// See base documentation.
        /// </summary>
        protected override IEnumerable<IExperimentParameter> GetExperimentParameters(AnalysisParams analysisParameters, GuardedCommandsModel model)
        {
            // Each constant without a value becomes an experiment parameter with the constant's
            // name and type information. These are the values each experiment later supplies
            // through ExperimentToStrings.
            return model.Model.Constants.Where(c => c.Value == null).Select(c => new ExperimentParameter(c.Name, c.Type.GetTypeInfo(), null, false));
        }
    }
}
