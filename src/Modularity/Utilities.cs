using System;
using System.IO;
using System.Linq;

namespace Modest.Modularity
{
	/// <summary>
	/// Platform helpers.
	/// </summary>
	public static class Utilities
	{
		/// <summary>Whether the program runs on Unix or macOS.</summary>
		public static bool IsRunningOnUnixOrMac => !OperatingSystem.IsWindows();

		/// <summary>Finds an executable on the PATH, or returns null.</summary>
		public static string FindExecutableOnUnixOrMac(string name)
		{
			return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator)
				.Where(dir => dir.Length != 0).Select(dir => Path.Combine(dir.Trim('"'), name)).FirstOrDefault(File.Exists);
		}
	}
}
