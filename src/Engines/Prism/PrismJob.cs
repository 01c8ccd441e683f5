using System;
using System.IO;
using Modest.Modularity;

namespace Modest.Engines.Prism
{
    /// <summary>
    ///   A job object for passing to PRISM.
    /// </summary>
    sealed class PrismJob
    {
        // ---------------------------------------------------------------------------------------------

        private readonly string modelPath;
        private readonly string propertiesPath;
        private readonly IProperty[] properties;
        private readonly PrismEngines engine;
        private readonly Tuple<string, string>[] constantValues;
        private readonly bool fixDeadlock;
        private readonly ILocation documentLocation;
        private readonly string groupName;

        // ---------------------------------------------------------------------------------------------
        #region Construct
        // ---------------------------------------------------------------------------------------------

        /// <summary>
        ///   Initializes the <see cref="PrismJob" /> class.
        /// </summary>
        /// <param name="modelPath">Path to file with the model.</param>
        /// <param name="propertiesPath">Path to the file that contains all the properties.</param>
        /// <param name="properties">The properties that are to be checked.</param>
        /// <param name="engine">The engine to use.</param>
        /// <param name="constantValues">Optional constant values for the model.</param>
        /// <param name="documentLocation">Document location to report errors at.</param>
        /// <param name="fixDeadlock">If <see langword="true" />, PRISM is to be called with the -fixdl option.</param>
        /// <param name="groupName">Which group these results belong to.</param>
        public PrismJob(string modelPath, string propertiesPath, IProperty[] properties, PrismEngines engine, Tuple<string, string>[] constantValues, ILocation documentLocation, bool fixDeadlock, string groupName)
        {
            // Only properties and documentLocation are checked here; the paths, constant values
            // and group name may be null and are passed on as given.
            if (properties == null)
                throw new ArgumentNullException("properties");
            if (documentLocation == null)
                throw new ArgumentNullException("documentLocation");

            // Fields are readonly and set only here, so a job never changes after construction;
            // the properties array itself is still shared with the caller and not copied.
            this.modelPath = modelPath;
            this.propertiesPath = propertiesPath;
            this.properties = properties;
            this.engine = engine;
            // Null and empty are both allowed; the runner then adds no -const options to the PRISM
            // command line.
            this.constantValues = constantValues;
            this.documentLocation = documentLocation;
            // Only read by the runner to add -fixdl to the PRISM arguments.
            this.fixDeadlock = fixDeadlock;
            this.groupName = groupName;
        }

        #endregion
        // ---------------------------------------------------------------------------------------------
        #region Properties
        // ---------------------------------------------------------------------------------------------

        /// <summary>
        ///   Gets the path to file with the model.
        /// </summary>
        public string ModelPath
        {
            get { return modelPath; }
        }

        /// <summary>
        ///   Gets the path to the file that contains all the properties.
        /// </summary>
        public string PropertiesPath
        {
            get { return propertiesPath; }
        }

        /// <summary>
        ///   Gets the properties that are to be checked.
        /// </summary>
        public IProperty[] Properties
        {
            // The runner indexes this array by the order of "Model checking:" lines in PRISM
            // output, so its order must match the order of properties in the properties file.
            get { return properties; }
        }

        /// <summary>
        ///   Gets the engine to use.
        /// </summary>
        public PrismEngines Engine
        {
            get { return engine; }
        }

        /// <summary>
        ///   Gets the optional constant values for the model.
        /// </summary>
        public Tuple<string, string>[] ConstantValues
        {
            get { return constantValues; }
        }

        /// <summary>
        ///   Gets a boolean value indicating whether PRISM is to be called with the -fixdl option.
        /// </summary>
        public bool FixDeadlock
        {
            get { return fixDeadlock; }
        }

        /// <summary>
        ///   Gets the document location to use when reporting problems.
        /// </summary>
        public ILocation DocumentLocation
        {
            get { return documentLocation; }
        }

        /// <summary>
        ///   Gets the name of the group that these results belong to.
        /// </summary>
        public string GroupName
        {
            // Becomes the name of the top-level data set that holds the global model statistics
            // and every property result.
            get { return this.groupName; }
        }

        #endregion
    }
}
