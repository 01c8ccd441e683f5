using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Modest.Modularity
{
	/// <summary>
	/// An open parameter of a model.
	/// </summary>
	public interface IExperimentParameter
	{
		/// <summary>The parameter's name.</summary>
		string Name { get; }
		/// <summary>The parameter's type.</summary>
		TypeInfo Type { get; }
		/// <summary>The value used when none is given, or null.</summary>
		object DefaultValue { get; }
		/// <summary>Whether a value may be left out.</summary>
		bool Optional { get; }
	}

	/// <summary>
	/// An open parameter of a model.
	/// </summary>
	public sealed class ExperimentParameter : IExperimentParameter
	{
		/// <summary>Creates a parameter.</summary>
		public ExperimentParameter(string name, TypeInfo type, object defaultValue, bool optional)
		{
			Name = name;
			Type = type;
			DefaultValue = defaultValue;
			Optional = optional;
		}

		/// <inheritdoc/>
		public string Name { get; }
		/// <inheritdoc/>
		public TypeInfo Type { get; }
		/// <inheritdoc/>
		public object DefaultValue { get; }
		/// <inheritdoc/>
		public bool Optional { get; }
	}

	/// <summary>
	/// Values for a model's open parameters.
	/// </summary>
	public interface IExperiment
	{
		/// <summary>The names of the parameters given a value.</summary>
		IEnumerable<string> Parameters { get; }
		/// <summary>The value of a parameter.</summary>
		TypedValue this[string parameter] { get; }
		/// <summary>Formats the values as "N=3, D=2.5".</summary>
		string ToString(IFormatProvider provider);
	}

	/// <summary>
	/// Values for a model's open parameters; equal when the values are.
	/// </summary>
	public sealed class Experiment : IExperiment
	{
		readonly KeyValuePair<string, TypedValue>[] values;

		/// <summary>The empty experiment.</summary>
		public Experiment() : this(new KeyValuePair<string, TypedValue>[0]) { }

		/// <summary>An experiment with the given values.</summary>
		public Experiment(IEnumerable<KeyValuePair<string, TypedValue>> values)
		{
			this.values = values.ToArray();
		}

		/// <inheritdoc/>
		public IEnumerable<string> Parameters => values.Select(v => v.Key);

		/// <inheritdoc/>
		public TypedValue this[string parameter] => values.First(v => v.Key == parameter).Value;

		/// <inheritdoc/>
		public string ToString(IFormatProvider provider)
		{
			return string.Join(", ", values.Select(v => v.Key + "=" + v.Value.Type.FormatValue(v.Value.Value)));
		}

		/// <inheritdoc/>
		public override bool Equals(object obj) => obj is Experiment other && other.values.SequenceEqual(values);

		/// <inheritdoc/>
		public override int GetHashCode() => values.Aggregate(0, (h, v) => h * 31 + v.Key.GetHashCode());

		/// <summary>
		/// Parses one experiment per string ("N=3, D=2.5"); null after reporting an unknown name, a bad
		/// value or a parameter left without a value. No strings and no parameters give the empty experiment.
		/// </summary>
		public static IExperiment[] Parse(IEnumerable<IExperimentParameter> parameters, string[] experiments, CultureInfo culture, LocationErrorHandler errors)
		{
			var known = parameters.ToDictionary(p => p.Name);
			var result = new List<IExperiment>();
			foreach (var experiment in experiments == null || experiments.Length == 0 ? new[] { string.Empty } : experiments)
			{
				var values = new Dictionary<string, TypedValue>();
				foreach (var assignment in experiment.Split(',').Select(a => a.Trim()).Where(a => a.Length != 0))
				{
					int equals = assignment.IndexOf('=');
					string name = (equals < 0 ? assignment : assignment.Substring(0, equals)).Trim();
					if (!known.TryGetValue(name, out var parameter))
					{
						errors(string.Empty, "Unknown constant \"" + name + "\".", Severity.Error);
						return null;
					}
					object value = equals < 0 ? null : ParseValue(assignment.Substring(equals + 1).Trim(), parameter.Type, culture);
					if (value == null)
					{
						errors(string.Empty, "Invalid value in \"" + assignment + "\" for constant \"" + name + "\".", Severity.Error);
						return null;
					}
					values[name] = new TypedValue(value, parameter.Type);
				}
				foreach (var parameter in known.Values.Where(p => !values.ContainsKey(p.Name)))
				{
					if (parameter.DefaultValue != null)
						values[parameter.Name] = new TypedValue(parameter.DefaultValue, parameter.Type);
					else if (!parameter.Optional)
					{
						errors(string.Empty, "No value given for the open constant \"" + parameter.Name + "\"; use -E.", Severity.Error);
						return null;
					}
				}
				result.Add(new Experiment(known.Keys.Where(values.ContainsKey).Select(k => new KeyValuePair<string, TypedValue>(k, values[k]))));
			}
			return result.ToArray();
		}

		static object ParseValue(string text, TypeInfo type, CultureInfo culture)
		{
			if (type == TypeInfo.Boolean)
				return bool.TryParse(text, out bool b) ? b : null;
			if (type == TypeInfo.LongInteger)
				return long.TryParse(text, NumberStyles.Integer, culture, out long l) ? l : null;
			return double.TryParse(text, NumberStyles.Float, culture, out double d) ? d : null;
		}
	}
}
