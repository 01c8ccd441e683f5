/*
 * Holds mcpta's analysis settings: the PRISM engine, the PTA analysis method, model flattening,
 * tolerance of deadlocks or timelocks, and the model type. The values round-trip through
 * serialization as a boolean or an unsigned number per key, and Load copies them from another
 * instance of the same class. Every property setter raises a change notification only when its
 * value actually changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Modest.Engines.Prism;
using Modest.Executables.Modes;
using Modest.GuardedCommands;
using Modest.Modularity;

namespace Modest.Executables.Mcpta
{
    /// <summary>
    /// Holds the analysis parameters for mcpta.
    /// </summary>
    [Description("Model-checks Modest code corresponding to a network of probabilistic timed automata using the PRISM probabilistic model-checker as backend.")]
    [Serializable]
    public class McptaAnalysisParameters : ParameterObject
    {
        /// <summary>
        /// An empty parameter collection.
        /// </summary>
        public McptaAnalysisParameters()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="other">The instance to copy.</param>
        public McptaAnalysisParameters(McptaAnalysisParameters other)
            : base(other)
        {
        }

        /// <summary>
        /// Deserialization constructor.
        /// </summary>
        /// <param name="information">Serialization information.</param>
        /// <param name="context">Streaming context.</param>
        public McptaAnalysisParameters(SerializationInfo information, StreamingContext context)
            : base(information, context)
        {
            // Each value is read under the same key that GetObjectData writes, and assigned
            // through its property, which raises a change notification when the value differs.
            FlattenModel = information.GetBoolean("flattenModel");
            // The enum values are written as uint and read back as 64-bit integers before being
            // cast to their enum types.
            PrismEngine = (PrismAnalysisEngine)information.GetUInt64("prismEngine");
            PTAMethod = (PTAAnalysisMethod)information.GetUInt64("ptaMethod");
            IgnoreDeadlockTimelock = information.GetBoolean("ignoreDeadlockTimelock");
            // When stored data lacks a "modelType" entry, reading it throws. The model type then
            // falls back to PTA, matching the field's default.
            try
            {
                ModelType = (ModelType)information.GetUInt64("modelType");
            }
            catch
            {
                ModelType = ModelType.PTA;
            }
        }

        /// <summary>
        /// See base documentation.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Stores each setting under the key the deserialization constructor reads. The enum
            // values are stored as their unsigned numeric values.
            info.AddValue("flattenModel", this.flattenModel);
            info.AddValue("prismEngine", (uint)this.prismEngine);
            info.AddValue("ptaMethod", (uint)this.ptaMethod);
            info.AddValue("ignoreDeadlockTimelock", this.ignoreDeadlockTimelock);
            info.AddValue("modelType", (uint)this.modelType);
        }

        /// <summary>
        /// See base documentation.
        /// </summary>
        public override void Load(IParameterObject parameters)
        {
            if (parameters == null)
                throw new System.ArgumentNullException("parameters");
            // Only another McptaAnalysisParameters can be loaded. A different parameter type
            // raises ArgumentException before any value is copied.
            var other = parameters as McptaAnalysisParameters;
            if (other == null)
                throw new System.ArgumentException();

            // Copying goes through the properties, so only the settings whose value changes raise
            // a notification.
            this.FlattenModel = other.flattenModel;
            this.PrismEngine = other.prismEngine;
            this.PTAMethod = other.ptaMethod;
            this.IgnoreDeadlockTimelock = other.ignoreDeadlockTimelock;
            this.ModelType = other.modelType;
        }

        /// <summary>
        /// See base documentation.
        /// </summary>
        public override object Clone()
        {
            return new McptaAnalysisParameters(this);
        }

        PrismAnalysisEngine prismEngine;

        /// <summary>
        /// Prism engine.
        /// </summary>
        [Browsable(true), Category("Analysis mode"), Description("Specifies the PRISM engine to use."), DefaultValue(PrismAnalysisEngine.Sparse)]
        public PrismAnalysisEngine PrismEngine
        {
            get { return this.prismEngine; }
            set
            {
                if (this.prismEngine != value)
                {
                    this.prismEngine = value;
                    OnPropertyChanged("PrismEngine");
                }
            }
        }

        PTAAnalysisMethod ptaMethod;

        /// <summary>
        /// PTA analysis method.
        /// </summary>
        [Browsable(true), Category(nameof(Strings.AnalysisParametersGroup)), Description("Specifies the analysis method for PTA to use or generate code for."), DefaultValue(PTAAnalysisMethod.McptaDigitalClocks)]
        public PTAAnalysisMethod PTAMethod
        {
            get { return this.ptaMethod; }
            set
            {
                if (this.ptaMethod != value)
                {
                    this.ptaMethod = value;
                    OnPropertyChanged("PTAMethod");
                }
            }
        }

        bool flattenModel;

        /// <summary>
        /// Flatten model.
        /// </summary>
        [Browsable(true), Category(nameof(Strings.AnalysisParametersGroup)), Description("Flatten the model, i.e. generate only one module.")]
        public bool FlattenModel
        {
            get { return this.flattenModel; }
            set
            {
                if (this.flattenModel != value)
                {
                    this.flattenModel = value;
                    OnPropertyChanged("FlattenModel");
                }
            }
        }

        bool ignoreDeadlockTimelock;

        /// <summary>
        /// Ignore deadlock/timelock state.
        /// </summary>
        [Browsable(true), Category(nameof(Strings.AnalysisParametersGroup)), Description("Ignore deadlock or timelock.")]
        public bool IgnoreDeadlockTimelock
        {
            get { return this.ignoreDeadlockTimelock; }
            set
            {
                if (this.ignoreDeadlockTimelock != value)
                {
                    this.ignoreDeadlockTimelock = value;
                    OnPropertyChanged("IgnoreDeadlockTimelock");
                }
            }
        }

        /// <summary>
        /// Starts as PTA, which is also the attribute's declared default and the fallback used when
        /// deserialized data has no model type.
        /// </summary>
        ModelType modelType = ModelType.PTA;

        /// <summary>
        /// The modelling formalism of the input file.
        /// </summary>
        [Browsable(true), Category(nameof(Strings.AnalysisParametersGroup)), Description("Specifies the model type."), DefaultValue(ModelType.PTA)]
        public ModelType ModelType
        {
            get { return this.modelType; }
            set
            {
                if (this.modelType != value)
                {
                    this.modelType = value;
                    OnPropertyChanged("ModelType");
                }
            }
        }
    }
}
