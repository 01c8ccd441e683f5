/*
 * End-to-end tests that run mcpta in fresh folders through McptaRunner. They check help text,
 * usage errors with their hint, input selection and open constants, export files and the overwrite
 * prompt, and the layout of analysis results per property group and per experiment. They also
 * check that errors reported by the external checker leave the output empty.
 */
using System.IO;
using System.Linq;
using Modest.Executables.Mcpta;

namespace Modest.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void HelpListsOptionsByCategoryWithEnumValues()
		{
			var (output, _) = McptaRunner.Run(McptaRunner.NewFolder(), "", "--help");
			Assert.Contains("-A, --ptamethod <method>", output);
			Assert.Contains("Analysis mode:", output);
			Assert.Contains("-Y, --no-prompt-overwrite", output);
			// The values of the analysis-method and model-type enums appear in the help.
			foreach (var value in new[] { "PrismDigitalClocks", "Games", "Hybrid", "Mtbdd", "MDP", "PTA" })
				Assert.Contains(value, output);
		}

		[Fact]
		public void UsageErrorsPrintTheMessageAndTheHint()
		{
			var folder = McptaRunner.NewFolder();
			var hint = "Use mcpta --help to show usage information.";
			// The message and the hint appear alone on the error stream, each ending in a newline.
			Assert.Equal("File \"nosuch.modest\" not found.\n" + hint + "\n", McptaRunner.Run(folder, "", "nosuch.modest").Error);
			Assert.Contains("An output file cannot be specified in analysis mode.", McptaRunner.Run(folder, "", "mdp.modest", "-O", "x.nm").Error);
			var export = McptaRunner.Run(folder, "", "mdp.modest", "-X").Error;
			Assert.Contains("An output model file must be specified in export mode.", export);
			Assert.Contains("An output properties file must be specified in export mode.", export);
			Assert.Equal("Unknown option \"--frobnicate\".\n" + hint + "\n", McptaRunner.Run(folder, "", "--frobnicate").Error);
			// After loading from a default instance, Error is empty even though ExportMode was set
			// with no output files.
			var reloaded = new McptaParams { ExportMode = true };
			reloaded.Load(new McptaParams());
			Assert.Equal("", reloaded.Error);
		}

		[Fact]
		public void InputIsSelectedByExtensionOrOptionAndOpenConstantsNeedExperiments()
		{
			var folder = McptaRunner.NewFolder();
			File.Copy(Path.Combine(folder, "pta.modest"), Path.Combine(folder, "model.txt"));
			// A .txt file is not picked up by extension, but -I modest selects the Modest input.
			// pta.modest has the open constant MAXTRIES, so running it without -E reports that
			// constant.
			Assert.Contains("No input toolchain handles the file \"model.txt\"", McptaRunner.Run(folder, "", "model.txt").Error);
			Assert.Contains("MAXTRIES", McptaRunner.Run(folder, "", "model.txt", "-I", "modest").Error);
			Assert.Contains("MAXTRIES", McptaRunner.Run(folder, "", "pta.modest").Error);
			Assert.Contains("Invalid value", McptaRunner.Run(folder, "", "pta.modest", "-E", "MAXTRIES=x").Error);
			Assert.Contains("Unknown constant \"NOSUCH\"", McptaRunner.Run(folder, "", "pta.modest", "-E", "NOSUCH=1").Error);
		}

		[Fact]
		public void ExportWritesModelAndPropertiesAndAsksBeforeOverwriting()
		{
			var folder = McptaRunner.NewFolder();
			string[] export = { "pta.modest", "-X", "-O", "p.nm", "-P", "p.props" };
			Assert.Equal("", McptaRunner.Run(folder, "", export).Error);
			var model = File.ReadAllText(Path.Combine(folder, "p.nm"));
			// The default method exports an MDP in which clock c becomes a bounded integer and a
			// GlobalTime module is added that shares the tick action.
			Assert.StartsWith("mdp\n\nconst int MAXTRIES;\n", model);
			Assert.Contains("\tc : [0..3] init 0;\n", model);
			Assert.Matches(@"\[tick\] .*\n(.*\n)*module GlobalTime\n\tGlobalTime : \[0\.\.3\] init 0;\n\t\[tick\]", model);
			var properties = File.ReadAllLines(Path.Combine(folder, "p.props"));
			// Each property line is compared only up to its first '='.
			Assert.Equal(new[] { "\"PmaxD\": Pmax", "\"PminD\": Pmin", "\"PmaxT\": Pmax", "\"PminT\": Pmin" }, properties.Select(p => p.Substring(0, p.IndexOf('='))));
			// Answering n to the prompt leaves the file unchanged; -Y skips the prompt, and the
			// games method writes a PTA with the clock and invariant.
			Assert.Contains("Overwrite?", McptaRunner.Run(folder, "n\n", export.Append("-A").Append("games").ToArray()).Out);
			Assert.Equal(model, File.ReadAllText(Path.Combine(folder, "p.nm")));
			McptaRunner.Run(folder, "", export.Append("-A").Append("games").Append("-Y").ToArray());
			Assert.Matches(@"^pta\n(.*\n)*\tc : clock;\n(.*\n)*\tinvariant\n", File.ReadAllText(Path.Combine(folder, "p.nm")));
		}

		[Fact]
		public void AnalysisPrintsResultsPerGroup()
		{
			var (output, error) = McptaRunner.Run(McptaRunner.NewFolder(), "", "mdp.modest");
			Assert.Equal("", error);
			// Each group starts with "+" and each nesting level indents by two spaces.
			Assert.Matches(@"^\+ Standard properties\n  Model construction time: .*\n  States: 5\n", output);
			Assert.Matches(@"\n  \+ P1\n    Result: 1\n(    .*\n)*  \+ P2\n    Result: 0.75\n", output);
			Assert.Matches(@"\+ Expected-reward reachability properties\n(  .*\n)*  \+ R1\n    Result: 2\n(    .*\n)*  \+ R2\n    Result: 8\n", output);
		}

		[Fact]
		public void MinimalExpectedRewardPassesAProbabilisticLoop()
		{
			Assert.Contains("+ Emin\n    Result: 8\n", McptaRunner.Run(McptaRunner.NewFolder(), "", "retry.modest").Out);
		}

		[Fact]
		public void TimeBoundsWithoutClocksWithPrismDigitalClocks()
		{
			var (output, error) = McptaRunner.Run(McptaRunner.NewFolder(), "", "untimed.modest", "-A", "prismdigitalclocks");
			Assert.Equal("", error);
			Assert.Matches(@"\+ PT\n    Result: 1\n(    .*\n)*  \+ PTmin\n    Result: 0\n", output);
		}

		[Fact]
		public void GamesSkipRewardAndTimeBoundedGroupsWithWarnings()
		{
			var folder = McptaRunner.NewFolder();
			var (output, error) = McptaRunner.Run(folder, "", "mdp.modest", "-A", "games");
			Assert.Contains("warning: Reward-based properties are not supported", error);
			Assert.Contains("+ P2\n    Result: 0.75", output);
			Assert.DoesNotContain("Expected-reward", output);
			(output, error) = McptaRunner.Run(folder, "", "pta.modest", "-A", "games", "-E", "MAXTRIES=3");
			Assert.Contains("skipping time-bounded reachability properties", error);
			Assert.Contains("+ PmaxD\n      Result: 0.999", output);
			Assert.DoesNotContain("Time-bounded", output);
		}

		[Fact]
		public void EachExperimentGivesItsOwnResultGroup()
		{
			var (output, _) = McptaRunner.Run(McptaRunner.NewFolder(), "", "pta.modest", "-E", "MAXTRIES=1", "-E", "MAXTRIES=3");
			// Each -E value becomes its own top-level group, and MAXTRIES=3 raises PmaxD from 0.9
			// to 0.999.
			Assert.Matches(@"^\+ MAXTRIES=1\n  \+ Standard properties\n(.*\n)*    \+ PmaxD\n      Result: 0.9\n(.*\n)*\+ MAXTRIES=3\n(.*\n)*    \+ PmaxD\n      Result: 0.999\n(.*\n)*    \+ PmaxT\n      Result: 0.99\n", output);
		}

		[Fact]
		public void PrismErrorsAreReportedWithoutResults()
		{
			var folder = McptaRunner.NewFolder();
			var (output, error) = McptaRunner.Run(folder, "", "timelock.modest");
			// On an error from the checker, nothing goes to output; with -D the same model does
			// give a result.
			Assert.Contains("error: PRISM: Model contains deadlock states", error);
			Assert.Equal("", output);
			Assert.Contains("+ Done\n    Result: 0\n", McptaRunner.Run(folder, "", "timelock.modest", "-D").Out);
			(output, error) = McptaRunner.Run(folder, "", "pta.modest", "-M", "mdp", "-E", "MAXTRIES=3");
			Assert.Contains("error: PRISM: Clock variables are only allowed in PTA models", error);
			Assert.Equal("", output);
		}
	}
}
