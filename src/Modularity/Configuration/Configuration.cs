using System;
using System.Collections.Generic;
using System.IO;

namespace Modest.Configuration
{
	/// <summary>
	/// The program's settings, read from an INI file.
	/// </summary>
	public static class Configuration
	{
		static readonly Dictionary<string, Section> sections = new Dictionary<string, Section>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Reads the settings file, or "appName.conf" beside the program when none is given.</summary>
		public static void Initialize(string appName, string file)
		{
			file = file ?? Path.Combine(AppContext.BaseDirectory, appName + ".conf");
			if (!File.Exists(file))
				return;
			var section = Get(string.Empty);
			foreach (var rawLine in File.ReadAllLines(file))
			{
				var line = rawLine.Trim();
				int equals = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]"))
					section = Get(line.Substring(1, line.Length - 2).Trim());
				else if (equals > 0 && !line.StartsWith(";") && !line.StartsWith("#"))
					section.Values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
			}
		}

		/// <summary>Gets a section of the settings.</summary>
		public static Section Get(string section)
		{
			if (!sections.TryGetValue(section, out var result))
				sections[section] = result = new Section();
			return result;
		}

		/// <summary>
		/// One section of the settings.
		/// </summary>
		public sealed class Section
		{
			internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			/// <summary>The value of a key, or null.</summary>
			public string this[string key] => Values.TryGetValue(key, out var value) ? value : null;
		}
	}
}
