/*
 * Checks that the settings file is read into engine parameters, and that nested operation states
 * combine weighted progress and pass a status up to the root.
 */
using System.IO;
using System.Threading;
using Modest.Modularity;

namespace Modest.Tests
{
	public class FrameworkTests
	{
		[Fact]
		public void SettingsFileGivesThePrismPath()
		{
			var file = Path.GetTempFileName();
			// The empty java-path value leaves JavaExecutable null.
			File.WriteAllText(file, "[Externals]\nprism-path = /opt/prism/bin/prism\njava-path =\n");
			Configuration.Configuration.Initialize("Modest", file);
			var parameters = new Engines.Prism.PrismAnalysisEngine.EngineParams();
			Assert.Equal("/opt/prism/bin/prism", parameters.PrismExecutable.FullName);
			Assert.Null(parameters.JavaExecutable);
		}

		[Fact]
		public void ProgressRollsUpByWeightAndStatusShowsAtTheTop()
		{
			var state = new OperationState(CancellationToken.None, 100);
			// Weights 3 and 1 give shares 0.75 and 0.25, and binding steps[1] into two parts gives
			// each part 0.125 of the total. That makes 0.125 after inner[0] completes, and 0.125 +
			// 0.75 = 0.875 after steps[0]; the status set deep inside shows on the root.
			var steps = state.Bind(3f, 1f);
			var inner = steps[1].Bind(2);
			inner[0].Status = "Analyzing...";
			inner[0].MarkCompleted();
			Assert.Equal(0.125f, state.Progress, 3);
			steps[0].MarkCompleted();
			Assert.Equal(0.875f, state.Progress, 3);
			Assert.Equal("Analyzing...", state.Status);
		}
	}
}
