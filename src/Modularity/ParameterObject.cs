using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Modest.Modularity
{
	/// <summary>
	/// A set of parameters with per-property error texts.
	/// </summary>
	public interface IParameterObject : ICloneable
	{
		/// <summary>Copies the state of another parameter object.</summary>
		void Load(IParameterObject parameters);
		/// <summary>All error texts, or null or empty when there are none.</summary>
		string Error { get; }
		/// <summary>The error text of a property.</summary>
		string this[string property] { get; }
	}

	/// <summary>
	/// Base class of parameter objects.
	/// </summary>
	[Serializable]
	public abstract class ParameterObject : IParameterObject, ISerializable
	{
		readonly Dictionary<string, string> errors = new Dictionary<string, string>();

		/// <summary>Default constructor.</summary>
		protected ParameterObject() { }

		/// <summary>Copy constructor.</summary>
		protected ParameterObject(ParameterObject other)
		{
			if (other != null)
				Load(other);
		}

		/// <summary>Deserialization constructor.</summary>
		protected ParameterObject(SerializationInfo information, StreamingContext context) { }

		/// <summary>Writes the serialized state.</summary>
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context) { }

		/// <summary>Copies the state of another parameter object.</summary>
		public abstract void Load(IParameterObject parameters);

		/// <summary>Creates a copy.</summary>
		public abstract object Clone();

		/// <summary>Called when a property changes.</summary>
		protected virtual void OnPropertyChanged(string propertyName) { }

		/// <summary>The error text of a property; null clears it.</summary>
		public string this[string property]
		{
			get { return errors.TryGetValue(property, out var error) ? error : null; }
			protected set { errors[property] = value; }
		}

		/// <summary>All error texts, one per line.</summary>
		public string Error => string.Join(Environment.NewLine, errors.Values.Where(e => !string.IsNullOrEmpty(e)));
	}
}
