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
	}
}
