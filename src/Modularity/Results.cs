using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Modest.Modularity
{
	/// <summary>
	/// The type of a value, with its text format.
	/// </summary>
	public sealed class TypeInfo
	{
		readonly Func<object, string> format;

		TypeInfo(Func<object, string> format)
		{
			this.format = format;
		}

		/// <summary>Truth values, written in lower case.</summary>
		public static readonly TypeInfo Boolean = new TypeInfo(v => (bool)v ? "true" : "false");
		/// <summary>Floating-point numbers.</summary>
		public static readonly TypeInfo Double = new TypeInfo(v => Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
		/// <summary>Integers.</summary>
		public static readonly TypeInfo LongInteger = new TypeInfo(v => Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
		/// <summary>Durations, as a TimeSpan.</summary>
		public static readonly TypeInfo Seconds = new TypeInfo(v => ((TimeSpan)v).TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " s");
		/// <summary>Memory sizes in bytes.</summary>
		public static readonly TypeInfo Bytes = new TypeInfo(v => Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + " bytes");

		/// <summary>Formats a value of this type.</summary>
		public string FormatValue(object value) => format(value);
	}

	/// <summary>
	/// A value with its type.
	/// </summary>
	public sealed class TypedValue
	{
		/// <summary>Creates a typed value.</summary>
		public TypedValue(object value, TypeInfo type)
		{
			Value = value;
			Type = type;
		}

		/// <summary>The value.</summary>
		public object Value { get; }
		/// <summary>The value's type.</summary>
		public TypeInfo Type { get; }

		/// <inheritdoc/>
		public override bool Equals(object obj) => obj is TypedValue other && other.Type == Type && Equals(other.Value, Value);
		/// <inheritdoc/>
		public override int GetHashCode() => Value?.GetHashCode() ?? 0;
	}

	/// <summary>
	/// A named tree of results.
	/// </summary>
	public interface IDataSet
	{
		/// <summary>The name, or null.</summary>
		string Name { get; }
		/// <summary>The values.</summary>
		TypedValue[] Values { get; }
		/// <summary>A description of each value.</summary>
		string[] Descriptions { get; }
		/// <summary>The nested data sets.</summary>
		IDataSet[] DataSets { get; }
	}

	/// <summary>
	/// A data set.
	/// </summary>
	public sealed class DataSet : IDataSet
	{
		/// <summary>A data set of an experiment's results.</summary>
		public DataSet(IExperiment experiment, IDataSet[] dataSets)
			: this(experiment.ToString(CultureInfo.InvariantCulture), new TypedValue[0], new string[0], dataSets) { }

		/// <summary>A data set with no name of its own.</summary>
		public DataSet(params IDataSet[] dataSets)
			: this(null, new TypedValue[0], new string[0], dataSets) { }

		/// <summary>The values of a property.</summary>
		public DataSet(IProperty property, IEnumerable<TypedValue> values, IEnumerable<string> descriptions)
			: this(property.Name, values.ToArray(), descriptions.ToArray(), new IDataSet[0]) { }

		/// <summary>A data set with values and nested data sets.</summary>
		public DataSet(string name, TypedValue[] values, string[] descriptions, IDataSet[] dataSets)
		{
			Name = name;
			Values = values;
			Descriptions = descriptions;
			DataSets = dataSets;
		}

		/// <inheritdoc/>
		public string Name { get; }
		/// <inheritdoc/>
		public TypedValue[] Values { get; }
		/// <inheritdoc/>
		public string[] Descriptions { get; }
		/// <inheritdoc/>
		public IDataSet[] DataSets { get; }
	}

	/// <summary>
	/// The results of an analysis.
	/// </summary>
	public interface IAnalysisResults
	{
		/// <summary>The results' root data set.</summary>
		IDataSet Results { get; }
	}

	/// <summary>
	/// The results of analysing a document.
	/// </summary>
	public sealed class AnalysisResults : IAnalysisResults
	{
		/// <summary>Creates the results.</summary>
		public AnalysisResults(IDocument document, IDataSet results)
		{
			Document = document;
			Results = results;
		}

		/// <summary>The analysed document.</summary>
		public IDocument Document { get; }
		/// <inheritdoc/>
		public IDataSet Results { get; }
	}
}
