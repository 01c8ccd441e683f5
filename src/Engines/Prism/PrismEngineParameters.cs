using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Modest.Configuration;
using Modest.Modularity;

namespace Modest.Engines.Prism
{
	/// <summary>
	///   Encapsulates the parameters of the PRISM engine.
	/// </summary>
	[Serializable]
	public class PrismEngineParameters
		: ParameterObject
	{
		// ---------------------------------------------------------------------------------------------

		private PrismEngines prismEngine;

		// ---------------------------------------------------------------------------------------------
		#region Construct
		// ---------------------------------------------------------------------------------------------

		/// <summary>
		///   Initializes a new instance of the <see cref="PrismEngineParameters" /> class.
		/// </summary>
		public PrismEngineParameters()
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="PrismEngineParameters" /> class using another instance
		///   as the initial values.
		/// </summary>
		/// <param name="other">Another instance to use for initialization of this instance.</param>
		public PrismEngineParameters(PrismEngineParameters other)
			: base(other)
		{
			// copy parameters
			if (other != null)
				prismEngine = other.prismEngine;
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="PrismEngineParameters" /> class using a serialization
		///   information object and a streaming context.
		/// </summary>
		/// <param name="information">A <see cref="SerializationInfo" /> object containing the information required to serialize an instance of this class.</param>
		/// <param name="context">A <see cref="StreamingContext" /> object containing the source and destination of the serialized stream associated with the object.</param>
		public PrismEngineParameters(SerializationInfo information, StreamingContext context)
			: base(information, context)
		{
			// Stored as UInt64 and cast back, matching GetObjectData below; the key "prismEngine"
			// must stay the same in both.
			prismEngine = (PrismEngines)information.GetUInt64("prismEngine");
		}

		/// <summary>
		///   Populates a <see cref="SerializationInfo" /> with the data needed to serialize an instance of this class.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo" /> to populate with data.</param>
		/// <param name="context">The destination context of the serialization.</param>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// This override does not call the base GetObjectData, so only the engine value is
			// written here.
			info.AddValue("prismEngine", (ulong)prismEngine);
		}

		#endregion
		// ---------------------------------------------------------------------------------------------
		#region ParameterObject overrides
		// ---------------------------------------------------------------------------------------------

		/// <summary>
		///   Loads the state of the current instance to the value of another instance of the same type.
		/// </summary>
		/// <param name="parameters">Another instance to copy.</param>
		public override void Load(IParameterObject parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");
			// Only another PrismEngineParameters can be loaded; any other type raises
			// ArgumentException.
			PrismEngineParameters other = parameters as PrismEngineParameters;
			if (other == null)
				throw new ArgumentException();

			// save parameters
			this.PrismEngine = other.prismEngine;
		}

		/// <summary>
		///   Creates a clone of the current instance.
		/// </summary>
		/// <returns>A copy of this instance.</returns>
		public override object Clone()
		{
			return new PrismEngineParameters(this);
		}

		#endregion
		// ---------------------------------------------------------------------------------------------
		#region Properties
		// ---------------------------------------------------------------------------------------------

		/// <summary>
		///   Gets or sets the engines used to calculate probabilities in PRISM.
		/// </summary>
		[Browsable(true), Category(""), Description("Analysis backend to use.")]
		public PrismEngines PrismEngine
		{
			get
			{
				return prismEngine;
			}
			set
			{
				// Raises PropertyChanged only when the value really changes, so Load with an equal
				// value sends no notification.
				if (prismEngine != value)
				{
					prismEngine = value;
					OnPropertyChanged("PrismEngine");
				}
			}
		}

		#endregion
	}
}
