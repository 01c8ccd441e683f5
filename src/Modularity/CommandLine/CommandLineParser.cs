/*
 * Reflects over the public properties of the given types and keeps those marked with
 * ParameterAttribute; Parse and PrintUsageInformation both work from that one list. Parse walks
 * the arguments left to right: "--name" matches a long name, "-x" matches a shortcut, and anything
 * else goes to the option with a null name. Positional and repeatable options gather into a string
 * array, bools are set by their mere presence, and the rest take the next argument through
 * Convert. Any problem ends parsing with a ParsingException.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Modest.Modularity;

namespace Modest.CommandLine
{
	/// <summary>
	/// Parses command-line options into the properties marked with <see cref="ParameterAttribute"/>.
	/// </summary>
	public sealed class CommandLineParser
	{
		/// <summary>
		/// Each property is paired with its attribute; properties that lack the attribute are
		/// dropped in the constructor.
		/// </summary>
		readonly (PropertyInfo Property, ParameterAttribute Parameter)[] options;
		readonly Type[] types;

		/// <summary>Creates a parser for the options of the given types.</summary>
		public CommandLineParser(Type[] types)
		{
			this.types = types;
			options = types.SelectMany(t => t.GetProperties()).Select(p => (p, p.GetCustomAttribute<ParameterAttribute>()))
				.Where(o => o.Item2 != null).ToArray();
		}

		/// <summary>Sets the parameters from the arguments, in their order.</summary>
		public void Parse(object parameters, string[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				string arg = args[i];
				// For example, "-o" matches Shortcut "o" and "model.txt" goes to the positional
				// option. A lone "-" has length 1, so it is also treated as positional.
				var option = arg.StartsWith("--") ? options.FirstOrDefault(o => o.Parameter.Name == arg.Substring(2))
					: arg.StartsWith("-") && arg.Length > 1 ? options.FirstOrDefault(o => o.Parameter.Shortcut == arg.Substring(1))
					: options.FirstOrDefault(o => o.Parameter.Name == null);
				// When nothing matches, FirstOrDefault yields a default tuple whose Property is
				// null. This also happens for a plain word when no positional option exists.
				if (option.Property == null)
					throw new ParsingException("Unknown option \"" + arg + "\".");
				var property = option.Property;
				object value;
				if (option.Parameter.Name == null || option.Parameter.AllowMultipleValues)
				{
					// For a positional option the argument itself is the value, so i stays put. A
					// repeatable option moves i on to its value first.
					if (option.Parameter.Name != null && ++i == args.Length)
						throw new ParsingException("Option \"" + arg + "\" requires a value.");
					// The property is taken to be a string array, and each occurrence appends to
					// it. For example, "--x a --x b" yields ["a", "b"], and positional files keep
					// their order.
					value = ((string[])property.GetValue(parameters) ?? new string[0]).Append(args[i]).ToArray();
				}
				else if (property.PropertyType == typeof(bool))
					value = true;
				else if (++i == args.Length)
					throw new ParsingException("Option \"" + arg + "\" requires a value.");
				else
					value = Convert(property, args[i], arg);
				property.SetValue(parameters, value);
			}
		}

		/// <summary>
		/// Enum names are matched case-insensitively. A property marked InputToolchainAttribute
		/// turns a toolchain name into that toolchain's Id. Any other value is returned as the raw
		/// string.
		/// </summary>
		static object Convert(PropertyInfo property, string text, string arg)
		{
			var type = property.PropertyType;
			if (type.IsEnum)
			{
				var name = Enum.GetNames(type).FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
				if (name == null)
					throw new ParsingException("Invalid value \"" + text + "\" for option \"" + arg + "\"; use one of " + string.Join(", ", Enum.GetNames(type)) + ".");
				return Enum.Parse(type, name);
			}
			if (property.GetCustomAttribute<InputToolchainAttribute>() != null)
			{
				var toolchain = Components.Instance.OfType<IInputToolchain>().FirstOrDefault(t => string.Equals(t.Name, text, StringComparison.OrdinalIgnoreCase));
				if (toolchain == null)
					throw new ParsingException("Unknown input formalism \"" + text + "\".");
				return toolchain.Id;
			}
			return text;
		}

		/// <summary>Prints the options by category, with their values and descriptions.</summary>
		public void PrintUsageInformation()
		{
			var files = options.FirstOrDefault(o => o.Parameter.Name == null);
			Console.WriteLine("Usage: " + CommandLineHelper.ExecutableName + " [options]" + (files.Property == null ? string.Empty : " <" + files.Parameter.Placeholder + ">"));
			foreach (var type in types)
				Console.WriteLine(type.GetCustomAttribute<DescriptionAttribute>()?.Description);
			// Options without a CategoryAttribute fall under the empty key, which is printed as
			// "Options:".
			foreach (var category in options.GroupBy(o => o.Property.GetCustomAttribute<CategoryAttribute>()?.Category ?? string.Empty))
			{
				Console.WriteLine();
				Console.WriteLine(category.Key.Length == 0 ? "Options:" : category.Key + ":");
				foreach (var (property, parameter) in category)
				{
					string value = property.PropertyType == typeof(bool) ? string.Empty : " <" + (parameter.Placeholder ?? "value") + ">";
					// The positional entry shows only its placeholder, for example "<files>". Bool
					// options show no value part.
					string name = parameter.Name == null ? value.Trim() : "-" + parameter.Shortcut + ", --" + parameter.Name + value;
					var defaultValue = property.GetCustomAttribute<DefaultValueAttribute>()?.Value;
					Console.WriteLine("  {0,-36} {1}{2}", name, property.GetCustomAttribute<DescriptionAttribute>()?.Description,
						defaultValue == null || defaultValue is bool ? string.Empty : " Default: " + defaultValue + ".");
					if (property.PropertyType.IsEnum)
						foreach (var field in property.PropertyType.GetFields(BindingFlags.Public | BindingFlags.Static))
							Console.WriteLine("      {0,-32} {1}", field.Name, field.GetCustomAttribute<DescriptionAttribute>()?.Description);
					if (property.GetCustomAttribute<InputToolchainAttribute>() != null)
						foreach (var toolchain in Components.Instance.OfType<IInputToolchain>())
							Console.WriteLine("      {0,-32} {1}", toolchain.Name, string.Join(" ", toolchain.FileExtensions));
				}
			}
		}

		/// <summary>
		/// Thrown for an unknown option or a bad or missing value.
		/// </summary>
		public sealed class ParsingException : Exception
		{
			/// <summary>Creates the exception.</summary>
			public ParsingException(string message) : base(message) { }
		}
	}
}
