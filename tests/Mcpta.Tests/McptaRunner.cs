/*
 * Runs the built tool through dotnet in a given folder, writes the given text to its input and
 * returns what it printed on output and error. NewFolder gives each test a fresh temporary folder
 * with copies of the example models, so files a run writes stay apart from other tests.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Modest.Tests
{
	/// <summary>
	/// Runs the built mcpta in a folder, with the PRISM stand-in on the PATH.
	/// </summary>
	static class McptaRunner
	{
		public static string ModelsFolder
		{
			get
			{
				var dir = new DirectoryInfo(AppContext.BaseDirectory);
				while (!File.Exists(Path.Combine(dir.FullName, "Mcpta.slnx")))
					dir = dir.Parent;
				// The models folder sits next to the folder that holds the solution file.
				return Path.Combine(dir.Parent.FullName, "shared", "models");
			}
		}

		/// <summary>A new folder holding copies of the example models.</summary>
		public static string NewFolder()
		{
			var folder = Directory.CreateTempSubdirectory("mcpta").FullName;
			foreach (var file in Directory.GetFiles(ModelsFolder, "*.modest"))
				File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			return folder;
		}

		public static (string Out, string Error) Run(string folder, string input, params string[] args)
		{
			var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mcpta.dll"));
			foreach (var arg in args)
				start.ArgumentList.Add(arg);
			// The test binary folder goes first on PATH, so programs there are found before any
			// elsewhere.
			start.Environment["PATH"] = AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
			using (var process = Process.Start(start))
			{
				process.StandardInput.Write(input);
				// Input is closed after writing, so a prompt reading further input sees its end.
				process.StandardInput.Close();
				// Error is read in the background while output is read to its end; reading both
				// pipes one after the other could block if the unread one fills.
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (output, error.Result);
			}
		}
	}
}
