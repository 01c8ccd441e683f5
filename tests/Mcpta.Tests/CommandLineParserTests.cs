/*
 * Tests the attribute-driven command-line parser by filling an Options object from argument
 * arrays. One test mixes long and short forms, an enum value, a repeatable option and positional
 * files; the other expects a ParsingException for unknown options, bad enum values and missing
 * values.
 */
using System;
using Modest.CommandLine;

namespace Modest.Tests
{
	public class CommandLineParserTests
	{
		class Options
		{
			/// <summary>
			/// A null name takes the positional arguments, so both file names land here even though
			/// options sit between them.
			/// </summary>
			[Parameter(null)] public string[] Files { get; set; }
			[Parameter("flag", Shortcut = "F")] public bool Flag { get; set; }
			[Parameter("mode", Shortcut = "M")] public DayOfWeek Mode { get; set; }
			/// <summary>
			/// AllowMultipleValues lets -E and --experiment both be given more than once, and their
			/// values are gathered in order.
			/// </summary>
			[Parameter("experiment", Shortcut = "E", AllowMultipleValues = true)] public string[] Experiments { get; set; }
			[Parameter("output", Shortcut = "O")] public string Output { get; set; }
		}

		static Options Parse(params string[] args)
		{
			var options = new Options();
			new CommandLineParser(new[] { typeof(Options) }).Parse(options, args);
			return options;
		}

		[Fact]
		public void LongAndShortFormsEnumsRepeatedOptionsAndFiles()
		{
			// The value "friday" is lower case yet becomes DayOfWeek.Friday.
			var options = Parse("a.modest", "--flag", "-M", "friday", "-E", "N=1", "--experiment", "N=2", "b.modest", "--output", "x.nm");
			Assert.Equal(new[] { "a.modest", "b.modest" }, options.Files);
			Assert.True(options.Flag);
			Assert.Equal(DayOfWeek.Friday, options.Mode);
			Assert.Equal(new[] { "N=1", "N=2" }, options.Experiments);
			Assert.Equal("x.nm", options.Output);
		}

		[Fact]
		public void UnknownOptionsBadAndMissingValuesAreRejected()
		{
			Assert.Throws<CommandLineParser.ParsingException>(() => Parse("--frobnicate"));
			Assert.Throws<CommandLineParser.ParsingException>(() => Parse("-M", "someday"));
			// "5" is rejected, so a numeric value is not taken in place of a day name.
			Assert.Throws<CommandLineParser.ParsingException>(() => Parse("-M", "5"));
			// -O is the last argument and has no value after it.
			Assert.Throws<CommandLineParser.ParsingException>(() => Parse("a.modest", "-O"));
			Assert.Throws<CommandLineParser.ParsingException>(() => Parse("-E"));
		}
	}
}
