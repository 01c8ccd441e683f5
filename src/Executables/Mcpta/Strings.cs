namespace Modest.Executables.Modes
{
	/// <summary>
	/// The texts of the execution modes.
	/// </summary>
	public static class Strings
	{
		/// <summary>The name of the analysis parameters' category.</summary>
		public static string AnalysisParametersGroup => "Analysis parameters";
	}
}
