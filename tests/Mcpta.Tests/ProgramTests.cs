using System.IO;
using System.Linq;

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
			foreach (var value in new[] { "PrismDigitalClocks", "Games", "Hybrid", "Mtbdd", "MDP", "PTA" })
				Assert.Contains(value, output);
		}

		[Fact]
		public void UsageErrorsPrintTheMessageAndTheHint()
		{
			var folder = McptaRunner.NewFolder();
			var hint = "Use mcpta --help to show usage information.";
			Assert.Equal("File \"nosuch.modest\" not found.\n" + hint + "\n", McptaRunner.Run(folder, "", "nosuch.modest").Error);
			Assert.Contains("An output file cannot be specified in analysis mode.", McptaRunner.Run(folder, "", "mdp.modest", "-O", "x.nm").Error);
			var export = McptaRunner.Run(folder, "", "mdp.modest", "-X").Error;
			Assert.Contains("An output model file must be specified in export mode.", export);
			Assert.Contains("An output properties file must be specified in export mode.", export);
			Assert.Equal("Unknown option \"--frobnicate\".\n" + hint + "\n", McptaRunner.Run(folder, "", "--frobnicate").Error);
		}

		[Fact]
		public void OpenConstantsNeedValidExperiments()
		{
			var folder = McptaRunner.NewFolder();
			Assert.Contains("MAXTRIES", McptaRunner.Run(folder, "", "pta.modest").Error);
			Assert.Contains("Invalid value", McptaRunner.Run(folder, "", "pta.modest", "-E", "MAXTRIES=x").Error);
			Assert.Contains("Unknown constant \"NOSUCH\"", McptaRunner.Run(folder, "", "pta.modest", "-E", "NOSUCH=1").Error);
		}

		[Fact]
		public void ExportWritesModelAndPropertiesAndAsksBeforeOverwriting()
		{
			var folder = McptaRunner.NewFolder();
			var (output, error) = McptaRunner.Run(folder, "", "mdp.modest", "-X", "-O", "m.nm", "-P", "m.props");
			Assert.Equal("", error);
			var model = File.ReadAllText(Path.Combine(folder, "m.nm"));
			Assert.StartsWith("mdp", model);
			Assert.Contains("rewards \"cost\"", model);
			var properties = File.ReadAllLines(Path.Combine(folder, "m.props"));
			Assert.Equal(new[] { "\"P1\": Pmax", "\"P2\": Pmin", "\"R1\": R{\"cost\"}min", "\"R2\": R{\"cost\"}max" }, properties.Select(p => p.Substring(0, p.IndexOf('='))));
			File.WriteAllText(Path.Combine(folder, "m.nm"), "old");
			Assert.Contains("Overwrite?", McptaRunner.Run(folder, "n\n", "mdp.modest", "-X", "-O", "m.nm", "-P", "m.props").Out);
			Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "m.nm")));
			McptaRunner.Run(folder, "", "mdp.modest", "-X", "-O", "m.nm", "-P", "m.props", "-Y");
			Assert.StartsWith("mdp", File.ReadAllText(Path.Combine(folder, "m.nm")));
		}

		[Fact]
		public void AnalysisPrintsResultsPerGroup()
		{
			var (output, error) = McptaRunner.Run(McptaRunner.NewFolder(), "", "mdp.modest");
			Assert.Equal("", error);
			Assert.Matches(@"^\+ Standard properties\n  Model construction time: .*\n  States: 5\n", output);
			Assert.Matches(@"\n  \+ P1\n    Result: 1\n(    .*\n)*  \+ P2\n    Result: 0.75\n", output);
			Assert.Matches(@"\+ Expected-reward reachability properties\n(  .*\n)*  \+ R1\n    Result: 2\n(    .*\n)*  \+ R2\n    Result: 8\n", output);
		}
	}
}
