using System;
using System.Collections.Generic;
using System.IO;
using Modest.Modularity;

namespace Modest.CommandLine
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ParameterAttribute : Attribute
	{
		public ParameterAttribute(string name) { Name = name; }
		public string Name { get; }
		public string Placeholder { get; set; }
		public string Shortcut { get; set; }
		public bool AllowMultipleValues { get; set; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class InputToolchainAttribute : Attribute { }

	public sealed class CommandLineParser
	{
		public CommandLineParser(Type[] types) { }
		public void Parse(object parameters, string[] args) { throw new NotImplementedException(); }
		public void PrintUsageInformation() { }
		public sealed class ParsingException : Exception { public ParsingException(string message) : base(message) { } }
	}

	public static class CommandLineHelper
	{
		public static string ExecutableName => "mcpta";
		public static bool CanReadFile(string path) => true;
		public static bool CanWriteFile(string path) => true;
		public static IInputToolchain SelectInputToolchain(string[] files) => null;
		public static void UsingInputStreams(string[] files, Action<Stream[]> action) { }
		public static Stream OpenOutputStream(string path, bool prompt) => null;
		public static void BindToConsole(OperationState state) { }
	}

	public sealed class ConsoleOutputHandler : IErrorHandler
	{
		public static ConsoleOutputHandler Instance { get; } = new ConsoleOutputHandler();
		public ComponentErrorHandler GetComponentErrorHandler(Guid componentId) => (c, m, s, l) => Console.Error.WriteLine(l + ": " + m);
		public LocationErrorHandler GetLocationErrorHandler(ILocation location, Guid componentId) => (c, m, s) => Console.Error.WriteLine(location + ": " + m);
		public void WriteResults(IAnalysisResults results) { }
	}
}
