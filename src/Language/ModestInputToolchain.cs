using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Modest.Automaton;
using Modest.Modularity;

namespace Modest.Language
{
	/// <summary>
	/// Reads Modest models into networks of probabilistic timed automata.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class ModestInputToolchain : IInputToolchain
	{
		/// <inheritdoc/>
		public Guid Id { get; } = new Guid("{0D6E3A2C-5B8B-4B7E-9F1D-6C2E8A4B1F37}");
		/// <inheritdoc/>
		public string Name => "modest";
		/// <inheritdoc/>
		public IEnumerable<string> FileExtensions => new[] { ".modest" };

		/// <inheritdoc/>
		public IParameterObject GetDefaultInputParameters() => new ModestInputParameters();

		/// <inheritdoc/>
		public IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> names, OperationState operationState, IErrorHandler errors)
		{
			var file = names?.FirstOrDefault() ?? string.Empty;
			operationState.Status = "Reading " + file + "...";
			string text;
			using (var reader = new StreamReader(streams[0], leaveOpen: true))
				text = reader.ReadToEnd();
			var report = errors.GetComponentErrorHandler(Id);
			var network = new ModestReader(file, (location, message) => report(string.Empty, message, Severity.Error, location)).Read(text);
			if (network == null)
				return null;
			operationState.MarkCompleted();
			return new NSHAModel(network, new ModestDocument(file), new Guid[0], new object[0]);
		}
	}

	/// <summary>
	/// The input parameters of the Modest toolchain (none).
	/// </summary>
	[Serializable]
	public sealed class ModestInputParameters : ParameterObject
	{
		/// <inheritdoc/>
		public override void Load(IParameterObject parameters) { }
		/// <inheritdoc/>
		public override object Clone() => new ModestInputParameters();
	}

	/// <summary>
	/// A Modest source file a model was read from.
	/// </summary>
	public sealed class ModestDocument : IDocument
	{
		/// <summary>Creates the document.</summary>
		public ModestDocument(string name)
		{
			Name = name;
		}

		/// <inheritdoc/>
		public string Name { get; }

		/// <inheritdoc/>
		public bool Save(Stream[] streams, string[] names, OperationState operationState, IErrorHandler errors) => false;
	}

	/// <summary>
	/// A line and column in a source file, shown as <c>file(line,column)</c>.
	/// </summary>
	public sealed class SourceLocation : ILocation
	{
		/// <summary>Creates the location.</summary>
		public SourceLocation(string file, int line, int column)
		{
			File = file;
			Line = line;
			Column = column;
		}

		/// <summary>The file name.</summary>
		public string File { get; }
		/// <summary>The line, from 1.</summary>
		public int Line { get; }
		/// <summary>The column, from 1.</summary>
		public int Column { get; }

		/// <inheritdoc/>
		public override string ToString() => File + "(" + Line + "," + Column + ")";
	}
}
