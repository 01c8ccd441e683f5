using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Modest.Modularity;

namespace Modest.CommandLine
{
	/// <summary>
	/// Helpers for command-line programs.
	/// </summary>
	public static class CommandLineHelper
	{
		static readonly object consoleLock = new object();
		static int statusLength;

		/// <summary>The program's name.</summary>
		public static string ExecutableName => Assembly.GetEntryAssembly()?.GetName().Name ?? "mcpta";

		/// <summary>Whether the file can be opened for reading.</summary>
		public static bool CanReadFile(string path)
		{
			try
			{
				using (File.OpenRead(path))
					return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>Whether the file can be written: an existing file that is not read-only, or a new one in an existing folder.</summary>
		public static bool CanWriteFile(string path)
		{
			try
			{
				var file = new FileInfo(path);
				return file.Exists ? !file.IsReadOnly : file.Directory.Exists;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>The input toolchain that handles the files' extension, or null after saying why.</summary>
		public static IInputToolchain SelectInputToolchain(string[] files)
		{
			if (files == null || files.Length == 0)
			{
				WriteError("No input file specified.");
				return null;
			}
			var toolchain = Components.Instance.OfType<IInputToolchain>()
				.FirstOrDefault(t => files.All(f => t.FileExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)));
			if (toolchain == null)
				WriteError("No input toolchain handles the file \"" + files[0] + "\"; use -I to choose one.");
			return toolchain;
		}

		/// <summary>Opens the files for reading, runs the action on the streams and closes them.</summary>
		public static void UsingInputStreams(string[] files, Action<Stream[]> action)
		{
			var streams = files.Select(f => (Stream)File.OpenRead(f)).ToArray();
			try
			{
				action(streams);
			}
			finally
			{
				foreach (var stream in streams)
					stream.Dispose();
			}
		}

		/// <summary>Creates the file; an existing one only after a yes at the prompt, when prompting. Null when declined.</summary>
		public static Stream OpenOutputStream(string path, bool prompt)
		{
			if (prompt && File.Exists(path))
			{
				Console.Write("File \"" + path + "\" already exists. Overwrite? (y/n) ");
				if (Console.ReadLine()?.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase) != true)
					return null;
			}
			return File.Create(path);
		}

		/// <summary>Shows the operation's status and progress in one line on stderr while it is a terminal.</summary>
		public static void BindToConsole(OperationState operationState)
		{
			if (Console.IsErrorRedirected)
				return;
			var timer = new Timer(_ => ShowStatus(operationState, false), null, 0, operationState.UpdateInterval);
			operationState.Completed += (sender, e) =>
			{
				timer.Dispose();
				ShowStatus(operationState, true);
			};
		}

		static void ShowStatus(OperationState operationState, bool last)
		{
			lock (consoleLock)
			{
				string line = operationState.Status + " " + (int)(operationState.Progress * 100) + "%";
				Console.Error.Write("\r" + line.PadRight(statusLength) + (last ? Environment.NewLine : string.Empty));
				statusLength = last ? 0 : line.Length;
			}
		}

		/// <summary>Writes a line to stderr, clearing the status line first.</summary>
		internal static void WriteError(string text)
		{
			lock (consoleLock)
			{
				if (statusLength > 0)
					Console.Error.Write("\r" + new string(' ', statusLength) + "\r");
				statusLength = 0;
				Console.Error.WriteLine(text);
			}
		}
	}
}
