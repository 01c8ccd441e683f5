/*
 * Implements IErrorHandler by sending every diagnostic through CommandLineHelper.WriteError, so
 * that any live status line is cleared first. Analysis results are printed to stdout as an
 * indented tree.
 */
using System;
using Modest.Modularity;

namespace Modest.CommandLine
{
	/// <summary>
	/// Writes errors and warnings to stderr and results to stdout.
	/// </summary>
	public sealed class ConsoleOutputHandler : IErrorHandler
	{
		/// <summary>The single instance.</summary>
		public static ConsoleOutputHandler Instance { get; } = new ConsoleOutputHandler();

		/// <inheritdoc/>
		public ComponentErrorHandler GetComponentErrorHandler(Guid componentId) => Write;

		/// <inheritdoc/>
		public LocationErrorHandler GetLocationErrorHandler(ILocation location, Guid componentId) => (code, message, severity) => Write(code, message, severity, location);

		static void Write(string code, string message, Severity severity, ILocation location)
		{
			string place = location?.ToString();
			// A non-empty location is put in front, giving lines such as "place: error: message".
			CommandLineHelper.WriteError((string.IsNullOrEmpty(place) ? string.Empty : place + ": ") + (severity == Severity.Error ? "error: " : "warning: ") + message);
		}

		/// <summary>Prints the results' data sets, one indented level per named data set.</summary>
		public void WriteResults(IAnalysisResults results) => Write(results.Results, 0);

		static void Write(IDataSet dataSet, int level)
		{
			string indent = new string(' ', 2 * level);
			// A data set with no name and no values prints nothing, so its children stay at the
			// same indent level instead of being pushed one level deeper.
			bool shown = !string.IsNullOrEmpty(dataSet.Name) || dataSet.Values.Length != 0;
			if (!string.IsNullOrEmpty(dataSet.Name))
				Console.WriteLine(indent + "+ " + dataSet.Name);
			for (int k = 0; k < dataSet.Values.Length; k++)
				Console.WriteLine(indent + "  " + dataSet.Descriptions[k] + ": " + dataSet.Values[k].Type.FormatValue(dataSet.Values[k].Value));
			foreach (var child in dataSet.DataSets)
				Write(child, shown ? level + 1 : level);
		}
	}
}
