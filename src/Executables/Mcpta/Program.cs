/*
 * Implements a command-line tool that reads a model of probabilistic timed automata and then
 * either exports it as PRISM code with a properties file or analyses it through a PRISM-based
 * toolchain. Main loads the plugins and parses the arguments into McptaParams, whose change
 * handler stores a validation message for each option, and hands them to Run. Run picks an input
 * toolchain, loads the model and branches on ExportMode. ExportModel runs a fixed chain of
 * transformations and saves two files, while AnalyseModel parses experiments and calls the
 * analysis toolchain. SplitModelConversion is a pluggable component that divides a model's
 * properties into groups, each in its own copy of the network.
 */
using Modest.Automaton;
using Modest.CommandLine;
using Modest.Engines.Prism;
using Modest.GuardedCommands;
using Modest.Modularity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

namespace Modest.Executables.Mcpta
{
	using Configuration = Modest.Configuration.Configuration;

	/// <summary>
	/// Chosen with the -A option. ExportModel uses the digital clocks conversion only for
	/// McptaDigitalClocks on a PTA model; any other value takes the other clock step.
	/// </summary>
	public enum PTAAnalysisMethod
	{
		[Description("Use mcpta's digital clocks conversion (default).")]
		McptaDigitalClocks,
		[Description("Use PRISM's native digital clocks conversion.")]
		PrismDigitalClocks,
		[Description("Use PRISM's game-based engine for PTA.")]
		Games
	}

	/// <summary>
	/// Sparse is the first member and so the default value. McptaParams rejects any other value in
	/// export mode, because it compares against default(PrismAnalysisEngine).
	/// </summary>
	public enum PrismAnalysisEngine
	{
		[Description("Use PRISM's sparse (fully explicit) engine (default).")]
		Sparse,
		[Description("Use PRISM's hybrid engine (mixed explicit and symbolic).")]
		Hybrid,
		[Description("Use PRISM's MTBDD-based (fully symbolic) engine.")]
		Mtbdd,
	}

	/// <summary>
	/// Exported as an IComponent so the component registry can find it. It maps a model to the same
	/// formalism, since source and target report one id, and it declares no restrictions on either
	/// side.
	/// </summary>
	[Export(typeof(IComponent))]
	public class SplitModelConversion : ModelConversion<NSHAModel, PrismEngineParameters>
	{
		public override Guid Id { get { return id; } }
		public override string Name { get { return "Split model according to property type"; } }
		public override Guid SourceFormalism { get { return nstaModellingFormalismId; } }
		public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
		{
			return Enumerable.Empty<Guid>();
		}
		public override Guid TargetFormalism { get { return nstaModellingFormalismId; } }
		public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
		{
			return Enumerable.Empty<Guid>();
		}

		/// <summary>
		/// Sorts each property into exactly one group, then builds one new model per non-empty
		/// group. Each new model shares every network part of the input except the property list
		/// and gets a tag naming its group. Groups the chosen engine cannot handle are reported as
		/// warnings and dropped, so the run does not fail.
		/// </summary>
		protected override IModel[] Convert(PrismEngineParameters conversionParameters, NSHAModel model, OperationState operationState, IErrorHandler errors)
		{
			var errorHandler = errors.GetComponentErrorHandler(Id);

			// PrismEngines is a flags enum, so the engine is tested bit by bit below rather than
			// by equality.
			PrismEngines engine = conversionParameters.PrismEngine;
			var timeRestrictedProperties = new LinkedList<Expressions.Property>();
			var rewardProperties = new LinkedList<Expressions.Property>();
			var standardProperties = new LinkedList<Expressions.Property>();
			foreach (Expressions.Property property in model.Properties)
			{
				// The reward-bounded test runs first, so a property that is reward-bounded and
				// also needs global time goes to rewardProperties and never reaches the
				// NeedsGlobalTime test.
				if ((property.PropertyClass & Expressions.PropertyClass.RewardBounded) == Expressions.PropertyClass.RewardBounded)
					rewardProperties.AddLast(property);
				else if (property.NeedsGlobalTime)
					timeRestrictedProperties.AddLast(property);
				else
					standardProperties.AddLast(property);
			}

			var models = new LinkedList<NSHAModel>();

			if (standardProperties.Count != 0)
				models.AddLast(new NSHAModel(
					automataNetwork: new AutomataNetwork(
						automataComposition: model.AutomataNetwork.AutomataComposition,
						edgeLabels: model.AutomataNetwork.EdgeLabels,
						constants: model.AutomataNetwork.Constants,
						globalVariables: model.AutomataNetwork.GlobalVariables,
						initialValues: model.AutomataNetwork.InitialValues,
						customTypes: model.AutomataNetwork.CustomTypes,
						globalFunctions: model.AutomataNetwork.GlobalFunctions,
						properties: standardProperties.ToArray(),
						location: model.AutomataNetwork.Location),
					originalDocument: model.OriginalDocument,
					restrictions: model.Restrictions,
					tags: model.Tags.Concat(new[] { "Standard properties" })));

			if (rewardProperties.Count != 0)
			{
				// Games is tested before DigitalClocks, so when both bits are set only the
				// game-engine warning is given. Example: engine value 5 (DigitalClocks plus
				// Hybrid) gives 5 & 8 = 0, then 5 & 4 = 4, so the digital clocks warning is
				// issued. The warning points at the first reward property's location.
				if ((engine & PrismEngines.Games) == PrismEngines.Games)
					errorHandler(string.Empty, "Reward-based properties are not supported by PRISM's game-based engine, skipping expected-reward reachability properties.", Severity.Warning, rewardProperties.First.Value.Location);
				else if ((engine & PrismEngines.DigitalClocks) == PrismEngines.DigitalClocks)
					errorHandler(string.Empty, "Reward-based properties are currently not supported with PRISM's native digital clocks engine, skipping expected-reward reachability properties.", Severity.Warning, rewardProperties.First.Value.Location);
				else models.AddLast(new NSHAModel(
					automataNetwork: new AutomataNetwork(
						automataComposition: model.AutomataNetwork.AutomataComposition,
						edgeLabels: model.AutomataNetwork.EdgeLabels,
						constants: model.AutomataNetwork.Constants,
						globalVariables: model.AutomataNetwork.GlobalVariables,
						initialValues: model.AutomataNetwork.InitialValues,
						customTypes: model.AutomataNetwork.CustomTypes,
						globalFunctions: model.AutomataNetwork.GlobalFunctions,
						properties: rewardProperties.ToArray(),
						location: model.AutomataNetwork.Location),
					originalDocument: model.OriginalDocument,
					restrictions: model.Restrictions,
					tags: model.Tags.Concat(new[] { "Expected-reward reachability properties" })));
			}

			// Only the game-based engine rejects this group. With digital clocks set, time-bounded
			// properties still get their own model.
			if (timeRestrictedProperties.Count != 0)
			{
				if ((engine & PrismEngines.Games) == PrismEngines.Games)
					errorHandler(string.Empty, "Time-bounded reachability properties are currently not supported with PRISM's game-based engine, skipping time-bounded reachability properties.", Severity.Warning, timeRestrictedProperties.First.Value.Location);
				else
					models.AddLast(new NSHAModel(
						automataNetwork: new AutomataNetwork(
							automataComposition: model.AutomataNetwork.AutomataComposition,
							edgeLabels: model.AutomataNetwork.EdgeLabels,
							constants: model.AutomataNetwork.Constants,
							globalVariables: model.AutomataNetwork.GlobalVariables,
							initialValues: model.AutomataNetwork.InitialValues,
							customTypes: model.AutomataNetwork.CustomTypes,
							globalFunctions: model.AutomataNetwork.GlobalFunctions,
							properties: timeRestrictedProperties.ToArray(),
							location: model.AutomataNetwork.Location),
						originalDocument: model.OriginalDocument,
						restrictions: model.Restrictions,
						tags: model.Tags.Concat(new[] { "Time-bounded reachability properties" })));
			}

			// A model without any property passes through unchanged as the sole result, without an
			// added tag.
			if (standardProperties.Count == 0 && rewardProperties.Count == 0 && timeRestrictedProperties.Count == 0)
				models.AddLast(model);

			// Null is returned when every non-empty group was skipped by the engine checks, e.g. a
			// model holding only reward properties under the game engine.
			return models.Count != 0 ? models.ToArray() : null;
		}

		/// <summary>
		/// Fixed identity of this component, returned by Id. The next field serves as both source
		/// and target formalism.
		/// </summary>
		private readonly Guid id = new Guid("{5D060603-BFC5-4279-A99D-B9D5BA5778C4}");
		private readonly Guid nstaModellingFormalismId = new Guid("{628230BA-EEC7-4C5B-A94B-BA05B96A854A}");
	}

	/// <summary>
	/// Holds mcpta's options. The attributes on each property drive the command-line parser, and
	/// OnPropertyChanged records a message per option through the indexer, where null means no
	/// error.
	/// </summary>
	[DefaultProperty("InputFile")]
	[Description("Model-checks Modest code corresponding to a network of probabilistic timed automata using the PRISM probabilistic model-checker as backend.")]
	class McptaParams : McptaAnalysisParameters
	{
		public McptaParams() { }
		public McptaParams(McptaParams other) : base(other) { }
		/// <summary>
		/// Deserialising constructor. Key names must match those written by GetObjectData, or
		/// GetValue fails for the missing entry. Values go through the public setters, so each
		/// changed one triggers revalidation.
		/// </summary>
		public McptaParams(SerializationInfo information, StreamingContext context) : base(information, context)
		{
			this.InputFiles = (string[])information.GetValue("inputFiles", typeof(string[]));
			this.InputFormalism = (Guid)information.GetValue("inputFormalism", typeof(Guid));
			this.ShowHelp = information.GetBoolean("showHelp");
			this.Experiments = (string[])information.GetValue("experiments", typeof(string[]));
			this.ExportMode = information.GetBoolean("exportMode");
			this.OutputFile = information.GetString("outputFile");
			this.PropertiesFile = information.GetString("propertiesFile");
			this.DoNotPromptOverwrite = information.GetBoolean("doNotPromptOverwrite");
		}
		/// <summary>
		/// Writes the backing fields after the base data. Every key here is read back by the
		/// constructor above.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("inputFiles", this.inputFiles);
			info.AddValue("inputFormalism", this.inputFormalism);
			info.AddValue("showHelp", this.showHelp);
			info.AddValue("experiments", this.experiments);
			info.AddValue("exportMode", this.exportMode);
			info.AddValue("outputFile", this.outputFile);
			info.AddValue("propertiesFile", this.propertiesFile);
			info.AddValue("doNotPromptOverwrite", this.doNotPromptOverwrite);
		}
		/// <summary>
		/// Copies settings from another McptaParams. Any other parameter type is rejected with
		/// ArgumentException before the base copy runs. Assigning through the setters re-runs
		/// validation for each value that differs.
		/// </summary>
		public override void Load(IParameterObject parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");
			var other = parameters as McptaParams;
			if (other == null)
				throw new ArgumentException();
			base.Load(parameters);

			InputFiles = other.inputFiles;
			InputFormalism = other.inputFormalism;
			ShowHelp = other.showHelp;
			Experiments = other.experiments;
			ExportMode = other.exportMode;
			OutputFile = other.outputFile;
			PropertiesFile = other.propertiesFile;
			DoNotPromptOverwrite = other.doNotPromptOverwrite;
		}
		public override object Clone()
		{
			return new McptaParams(this);
		}

		/// <summary>
		/// Redeclared with new so this class can attach its own command-line attributes, while the
		/// value itself stays in the base class.
		/// </summary>
		[DefaultValue(PTAAnalysisMethod.McptaDigitalClocks)]
		[Browsable(true)]
		[Category("")]
		[Parameter("ptamethod", Placeholder = "method", Shortcut = "A")]
		[Description("Specifies the analysis method for PTA to use or generate code for.")]
		public new PTAAnalysisMethod PTAMethod
		{
			get => base.PTAMethod;
			set => base.PTAMethod = value;
		}

		[Browsable(true)]
		[Category("")]
		[Parameter(null, Placeholder = "files")]
		[Description("Specifies the input files.")]
		public string[] InputFiles
		{
			get { return this.inputFiles; }
			set
			{
				// Arrays compare by reference here, so assigning a new array with the same
				// contents still counts as a change and triggers validation.
				if (this.inputFiles != value)
				{
					this.inputFiles = value;
					OnPropertyChanged("InputFiles");
				}
			}
		}

		[Browsable(true)]
		[Category("")]
		[Parameter("input", Shortcut = "I")]
		[InputToolchain]
		[Description("The input formalism to use. If omitted, the input formalism is selected based on the input file names.")]
		public Guid InputFormalism
		{
			get { return this.inputFormalism; }
			set
			{
				if (this.inputFormalism != value)
				{
					this.inputFormalism = value;
					OnPropertyChanged("InputFormalism");
				}
			}
		}

		[DefaultValue(false)]
		[Browsable(true)]
		[Category("")]
		[Parameter("flatten", Shortcut = "F")]
		[Description("Flatten the model, i.e. generate only one module.")]
		public new bool FlattenModel
		{
			get => base.FlattenModel;
			set => base.FlattenModel = value;
		}

		[DefaultValue(false)]
		[Browsable(true)]
		[Category("")]
		[Parameter("help", Shortcut = "?")]
		[Description("Show usage information.")]
		public bool ShowHelp
		{
			get { return this.showHelp; }
			set
			{
				if (this.showHelp != value)
				{
					this.showHelp = value;
					OnPropertyChanged("ShowHelp");
				}
			}
		}

		[DefaultValue(ModelType.PTA)]
		[Browsable(true)]
		[Category("")]
		[Parameter("model-type", Placeholder = "type", Shortcut = "M")]
		[Description("Specifies the model type.")]
		public new ModelType ModelType
		{
			get => base.ModelType;
			set => base.ModelType = value;
		}

		[DefaultValue(PrismAnalysisEngine.Sparse)]
		[Browsable(true)]
		[Category("Analysis mode")]
		[Parameter("prismengine", Placeholder = "engine", Shortcut = "B")]
		[Description("Specifies the PRISM engine to use.")]
		public new PrismAnalysisEngine PrismEngine
		{
			get => base.PrismEngine;
			set => base.PrismEngine = value;
		}

		[Browsable(true)]
		[Category("Analysis mode")]
		[Parameter("ignore-deadlock", Shortcut = "D")]
		[Description("Ignore deadlocks and timelocks.")]
		public new bool IgnoreDeadlockTimelock
		{
			get => base.IgnoreDeadlockTimelock;
			set => base.IgnoreDeadlockTimelock = value;
		}

		[Browsable(true)]
		[Category("Analysis mode")]
		[Parameter("experiment", Placeholder = "constants", Shortcut = "E", AllowMultipleValues = true)]
		[Description("Use the specified values for uninitialized constants, as in -E \"C1=5, C2=6, D=3.0\". May be specified more than once in order to perform multiple experiments.")]
		public string[] Experiments
		{
			get { return this.experiments; }
			set
			{
				if (this.experiments != value)
				{
					this.experiments = value;
					OnPropertyChanged("Experiments");
				}
			}
		}

		[DefaultValue(false)]
		[Browsable(true)]
		[Category("Export mode")]
		[Parameter("export", Shortcut = "X")]
		[Description("Do not run PRISM automatically, only generate PRISM code and property files.")]
		public bool ExportMode
		{
			get { return this.exportMode; }
			set
			{
				if (this.exportMode != value)
				{
					this.exportMode = value;
					OnPropertyChanged("ExportMode");
				}
			}
		}

		[Browsable(true)]
		[Category("Export mode")]
		[Parameter("output", Placeholder = "file", Shortcut = "O")]
		[Description("Specifies the file to write the generated PRISM code to.")]
		public string OutputFile
		{
			get { return this.outputFile; }
			set
			{
				if (this.outputFile != value)
				{
					this.outputFile = value;
					OnPropertyChanged("OutputFile");
				}
			}
		}

		[Browsable(true)]
		[Category("Export mode")]
		[Parameter("props", Placeholder = "file", Shortcut = "P")]
		[Description("Specifies the file to write the transformed properties to.")]
		public string PropertiesFile
		{
			get { return this.propertiesFile; }
			set
			{
				if (this.propertiesFile != value)
				{
					this.propertiesFile = value;
					OnPropertyChanged("PropertiesFile");
				}
			}
		}

		[Browsable(true)]
		[Category("Export mode")]
		[Parameter("no-prompt-overwrite", Shortcut = "Y")]
		[Description("Suppresses prompting to confirm you want to overwrite an existing file.")]
		public bool DoNotPromptOverwrite
		{
			get { return this.doNotPromptOverwrite; }
			set
			{
				if (this.doNotPromptOverwrite != value)
				{
					this.doNotPromptOverwrite = value;
					OnPropertyChanged("DoNotPromptOverwrite");
				}
			}
		}

		/// <summary>
		/// Called after each setter that changed a value, and recomputes only the messages that
		/// depend on the changed option. The checks are paired: switching ExportMode revalidates
		/// every option whose legality depends on the mode, and changing such an option revalidates
		/// just that option.
		/// </summary>
		protected override void OnPropertyChanged(string propertyName)
		{
			base.OnPropertyChanged(propertyName);

			// Example: with ExportMode true, setting IgnoreDeadlockTimelock to true stores the
			// error; setting it back to false clears it.
			if (propertyName == "ExportMode" || propertyName == "IgnoreDeadlockTimelock")
			{
				if (this.exportMode && this.IgnoreDeadlockTimelock)
					this["IgnoreDeadlockTimelock"] = "Cannot ignore deadlock/timelock in export mode.";
				else this["IgnoreDeadlockTimelock"] = null;
			}

			if (propertyName == "ExportMode" || propertyName == "Experiments")
			{
				if (this.exportMode && this.experiments != null && this.experiments.Length > 0)
					this["Experiments"] = "Experiments cannot be specified in export mode.";
				else this["Experiments"] = null;
			}

			if (propertyName == "ExportMode" || propertyName == "PrismEngine")
			{
				// Any engine other than Sparse, the enum default, is rejected in export mode.
				if (this.exportMode && this.PrismEngine != default(PrismAnalysisEngine))
					this["PrismEngine"] = "PRISM engine cannot be specified in export mode.";
				else this["PrismEngine"] = null;
			}

			if (propertyName == "ExportMode" || propertyName == "OutputFile")
			{
				if (!this.exportMode && !string.IsNullOrEmpty(this.outputFile))
					this["OutputFile"] = "An output file cannot be specified in analysis mode.";
				else this["OutputFile"] = null;
			}

			if (propertyName == "ExportMode" || propertyName == "PropertiesFile")
			{
				if (!this.exportMode && !string.IsNullOrEmpty(this.propertiesFile))
					this["PropertiesFile"] = "A properties file cannot be specified in analysis mode.";
				else this["PropertiesFile"] = null;
			}

			if (propertyName == "ExportMode" || propertyName == "DoNotPromptOverwrite")
			{
				if (!this.exportMode && this.doNotPromptOverwrite)
					this["DoNotPromptOverwrite"] = "Files cannot be overwritten in analysis mode.";
				else this["DoNotPromptOverwrite"] = null;
			}

			// This runs after the analysis-mode check above and only fills the slot while it is
			// still empty, so a "cannot be specified in analysis mode" error is never overwritten.
			// It applies only in export mode.
			if (propertyName == "OutputFile" || propertyName == "ExportMode")
			{
				// Example: in export mode with no output file, the slot is still empty after the
				// analysis-mode check, so the missing-file message is stored. Once a writable path
				// is set, the message is cleared again.
				if (this.exportMode && string.IsNullOrEmpty(this["OutputFile"]))
				{
					if (string.IsNullOrEmpty(this.outputFile))
						this["OutputFile"] = "An output model file must be specified in export mode.";
					else if (!CommandLineHelper.CanWriteFile(this.outputFile))
						this["OutputFile"] = "Cannot write to file \"" + this.outputFile + "\".";
					else this["OutputFile"] = null;
				}
			}

			if (propertyName == "PropertiesFile" || propertyName == "ExportMode")
			{
				if (this.exportMode && string.IsNullOrEmpty(this["PropertiesFile"]))
				{
					if (string.IsNullOrEmpty(this.propertiesFile))
						this["PropertiesFile"] = "An output properties file must be specified in export mode.";
					else if (!CommandLineHelper.CanWriteFile(this.propertiesFile))
						this["PropertiesFile"] = "Cannot write to file \"" + this.propertiesFile + "\".";
					else this["PropertiesFile"] = null;
				}
			}

			// Files are checked in order. The first missing or unreadable file sets the message
			// and stops the loop. A null array, an empty array or an all-valid list clears the
			// message.
			if (propertyName == "InputFiles")
			{
				bool valid = true;
				if (this.inputFiles != null)
				{
					foreach (string file in this.inputFiles)
					{
						if (!File.Exists(file))
						{
							this["InputFiles"] = "File \"" + file + "\" not found.";
							valid = false;
							break;
						}
						else if (!CommandLineHelper.CanReadFile(file))
						{
							this["InputFiles"] = "Cannot read file \"" + file + "\".";
							valid = false;
							break;
						}
					}
				}
				if (valid) this["InputFiles"] = null;
			}
		}

		private string[] inputFiles;
		private Guid inputFormalism;
		private bool showHelp;
		private string[] experiments;
		private bool exportMode;
		private string outputFile;
		private string propertiesFile;
		private bool doNotPromptOverwrite;
	}

	sealed class Program
	{
		/// <summary>
		/// Configuration is initialised and plugins are loaded before parsing, so the later
		/// component lookups have a populated registry. A parse error or a help request both end
		/// the run before any model is loaded.
		/// </summary>
		static void Main(string[] args)
		{
			// initialise configuration
			Configuration.Initialize("Modest", null);

			// create model repository
			Components.Instance.LoadPlugin("Modest.Language.dll");
			Components.Instance.LoadPlugin("Modest.Automaton.dll");
			Components.Instance.LoadPlugin("Modest.GuardedCommands.dll");
			Components.Instance.LoadPlugin("Modest.Uppaal.dll");
			// This assembly is registered as well, which makes the exported SplitModelConversion
			// available as a component.
			Components.Instance.LoadPlugin(typeof(Program).Assembly);


			// parse command line
			var program = new Program();
			var parameters = new McptaParams();
			var parser = new CommandLineParser(new[] { typeof(McptaParams) });
			try
			{
				parser.Parse(parameters, args);
			}
			catch (CommandLineParser.ParsingException e)
			{
				UsageError(e.Message);
				return;
			}

			// show help?
			if (parameters.ShowHelp)
			{
				parser.PrintUsageInformation();
				return;
			}

			// run
			try
			{
				program.Run(parameters);
			}
			catch (MissingComponentException e)
			{
				System.Console.Error.WriteLine("Error: Could not load component, check your {0} installation.", Path.GetFileNameWithoutExtension(CommandLineHelper.ExecutableName));
				System.Console.Error.WriteLine("       Missing component is {0}.", e.ComponentId.ToString());
			}
		}
		[Conditional("DEBUG")]
		static void DebugReadKey() { Console.WriteLine("Press any key to continue."); Console.ReadKey(); }

		/// <summary>
		/// Prints the message and a pointer to --help on standard error. It handles both parse
		/// errors and validation errors found in Run.
		/// </summary>
		static void UsageError(string message)
		{
			System.Console.Error.WriteLine(message);
			System.Console.Error.WriteLine("Use " + CommandLineHelper.ExecutableName + " --help to show usage information.");
		}

		/// <summary>
		/// Stops before loading anything when the parsed options carry a validation error.
		/// Otherwise it loads the model, runs export or analysis, and prints results only when
		/// analysis produced them.
		/// </summary>
		void Run(McptaParams parameters)
		{
			// display errors like this
			IErrorHandler errors = ConsoleOutputHandler.Instance;
			if (!string.IsNullOrEmpty(parameters.Error))
			{
				UsageError(parameters.Error);
				return;
			}

			// select input toolchain
			IInputToolchain inputToolchain;
			// An empty formalism id means no -I option was given, so the toolchain is chosen from
			// the input file names. A null toolchain ends the run.
			if (parameters.InputFormalism == Guid.Empty)
			{
				inputToolchain = CommandLineHelper.SelectInputToolchain(parameters.InputFiles);
			}
			else
			{
				inputToolchain = (IInputToolchain)Components.Instance.GetRequired(parameters.InputFormalism);
			}
			if (inputToolchain == null)
				return;

			// cancellation
			var cts = new CancellationTokenSource();
			// Setting e.Cancel to true keeps the process alive on Ctrl+C and turns the key press
			// into a cancellation request on the token passed to OperationState.
			Console.CancelKeyPress += (sender, e) =>
			{
				cts.Cancel();
				e.Cancel = true;
			};

			// set up operation tracking
			var operationState = new OperationState(cts.Token, 500);
			operationState.Status = "Initialising...";
			// Progress is split by weight. In analysis mode loading gets 3 and the second step 97,
			// so loading covers 3 / (3 + 97) = 3% of the bar. In export mode both steps get 3, so
			// loading covers 50%.
			var stepOperationState = operationState.Bind(new[] { 3f, parameters.ExportMode ? 3f : 97f });
			Modest.CommandLine.CommandLineHelper.BindToConsole(operationState);

			// load model
			var inputParams = inputToolchain.GetDefaultInputParameters();
			IModel staModel = null;
			// Streams for all input files are opened together, and only bare file names without
			// directories are passed to the loader. The loaded model is captured into staModel
			// through the closure.
			CommandLineHelper.UsingInputStreams(parameters.InputFiles, (streams) => staModel = inputToolchain.Load(inputParams, streams, parameters.InputFiles.Select(p => Path.GetFileName(p)), stepOperationState[0], errors));
			if (staModel == null)
				return;

			bool success;
			// run export/analysis
			IAnalysisResults results = null;
			if (parameters.ExportMode)
			{
				success = ExportModel(staModel, parameters, stepOperationState[1], errors);
			}
			else
			{
				results = AnalyseModel(staModel, parameters, stepOperationState[1], errors);
				// In analysis mode a null result counts as failure.
				success = results != null;
			}

			// success?
			if (success)
			{
				// Progress is forced to full only on success, while MarkCompleted runs in both
				// cases.
				operationState.Progress = 1.0f;
				operationState.Status = "Done.";
			}

			operationState.MarkCompleted();
			if (results != null)
				Modest.CommandLine.ConsoleOutputHandler.Instance.WriteResults(results);
		}

		/// <summary>
		/// Runs the fixed transformation chain, renders the first resulting model as a document and
		/// saves it to the output and properties files. Returns false at the first step that yields
		/// null.
		/// </summary>
		bool ExportModel(IModel nstaModel, McptaParams parameters, OperationState operationState, IErrorHandler errors)
		{
			// Weights 5, 4 and 1 give the transformation 50%, document building 40% and saving 10%
			// of this step's progress.
			var step = operationState.Bind(new[] { 5f, 4f, 1f });

			// The choice of clock conversion depends on the settings: the digital clocks conversion
			// is used only for a PTA with mcpta's digital clocks, and the clock check is used in
			// every other case.
			Guid clockConversionId;
			if (parameters.ModelType == ModelType.PTA && parameters.PTAMethod == PTAAnalysisMethod.McptaDigitalClocks)
				clockConversionId = new Guid("{874497E4-F535-4EA1-B13E-54B5E59C3F22}");
			else clockConversionId = new Guid("{68E38D92-14C1-4774-AEB7-3CEAD9E3822D}");

			var transformation = new TransformationGraph(
				// preparations, part 1
				new Guid("{EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278}"),
				new Guid("{420D1820-C184-4B9C-AD1C-FE9345479D28}"),
				new Guid("{938E85C2-166C-4F42-BD1A-AF9B3F6608FC}"),
				// optional flattening step
				parameters.FlattenModel ? new Guid("{44BFD4AE-505E-4C93-AB6C-F74C6301C1E7}") : Guid.Empty,
				// preparations, part 2
				new Guid("{9DC5DBF0-56BD-4F2E-B765-1BF3B2E25C2E}"),
				clockConversionId,
				new Guid("{10D9051D-FA26-468F-B138-60F26C729037}"),
				new Guid("{BEB903AA-B2DE-46FD-A4A6-E5CB8555449E}")
			);

			var defaultParams = transformation.GetDefaultParameters();

			// apply transformation
			var prismModels = transformation.Execute(nstaModel, defaultParams, step[0], errors);
			if (prismModels == null)
				return false;

			// convert to document
			var prismDoc = prismModels[0].ToDocument(null, step[1], errors);
			if (prismDoc == null)
				return false;

			// save to file
			using (var output = CommandLineHelper.OpenOutputStream(parameters.OutputFile, !parameters.DoNotPromptOverwrite))
			{
				if (output == null)
					return false;

				using (var properties = CommandLineHelper.OpenOutputStream(parameters.PropertiesFile, !parameters.DoNotPromptOverwrite))
				{
					// Stream order must match the path order passed alongside it: the model file
					// first, then the properties file.
					return output != null && properties != null
						&& prismDoc.Save(new[] { output, properties }, new[] { parameters.OutputFile, parameters.PropertiesFile }, step[2], errors);
				}
			}
		}

		/// <summary>
		/// Resolves a fixed analysis toolchain, turns the -E strings into experiments against that
		/// toolchain's experiment parameters, applies executable paths from configuration and
		/// returns the toolchain's results. Returns null if experiment parsing fails.
		/// </summary>
		IAnalysisResults AnalyseModel(IModel nstaModel, McptaParams parameters, OperationState operationState, IErrorHandler errors)
		{
			// resolve analysis toolchain
			var toolchainId = new Guid("{D53B1EBD-39C1-4BD8-AA97-CCC74A05544B}");
			var analysisToolchain = (IAnalysisToolchain)Components.Instance.GetRequired(toolchainId);

			// determine which experiments to run
			var toolChainExpParams = analysisToolchain.GetExperimentParameters(parameters, nstaModel);
			// Experiment values are parsed with the invariant culture, so decimals use a point
			// whatever the system locale, as in D=3.0. Errors are reported against the model's
			// original document.
			var experiments = Experiment.Parse(toolChainExpParams, parameters.Experiments, CultureInfo.InvariantCulture, errors.GetLocationErrorHandler(new DocumentLocation(nstaModel.OriginalDocument), toolchainId));
			if (experiments == null)
				return null;

			// run analysis
			var analysisEngine = (IAnalysisEngine)Components.Instance.GetRequired(analysisToolchain.AnalysisEngine);
			// Configured prism-path and java-path override the engine's executables only when
			// non-empty. They are set by reflection on the engine's parameter object, through
			// properties looked up by the names PrismExecutable and JavaExecutable.
			if(!string.IsNullOrEmpty(Configuration.Get("Externals")["prism-path"]))
				analysisEngine.EngineParameters.GetType().GetProperty("PrismExecutable").SetValue(analysisEngine.EngineParameters, new FileInfo(Configuration.Get("Externals")["prism-path"]), null);
			if (!string.IsNullOrEmpty(Configuration.Get("Externals")["java-path"]))
				analysisEngine.EngineParameters.GetType().GetProperty("JavaExecutable").SetValue(analysisEngine.EngineParameters, new FileInfo(Configuration.Get("Externals")["java-path"]), null);
			var results = analysisToolchain.Analyze(parameters, nstaModel, experiments, operationState, errors);
			return results;
		}
	}
}

namespace Modest.Engines.Prism
{
	/// <summary>
	/// Flags enum whose values combine by bitwise or. Sparse is zero, so it means that no other bit
	/// is set and cannot be detected by masking. SplitModelConversion tests only the DigitalClocks
	/// and Games bits.
	/// </summary>
	[FlagsAttribute]
	public enum PrismEngines
	{
		Sparse = 0,
		Hybrid = 1,
		MTBDD = 2,
		DigitalClocks = 4,
		Games = 8,
	}
}
