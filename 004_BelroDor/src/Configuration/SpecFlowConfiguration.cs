/*
 * Holds SpecFlow settings for scenario outline automation wrappers; CheckConfiguration validates
 * nothing, so any values pass.
 */
using System;

namespace BelroDor.Configuration
{
	public class SpecFlowConfiguration
	{
		[Obsolete("The support for invoking SpecFlow v2 code-behind generator has been discontinued.")]
		public string SpecFlowGeneratorFolder { get; set; }

		[Obsolete("The support for invoking SpecFlow v2 code-behind generator has been discontinued.")]
		public bool? GenerateFeatureFileCodeBehinds { get; set; }

		/// <summary>
		/// Defaults to iterating through the examples when configuration leaves it unset.
		/// </summary>
		public ScenarioOutlineAutomationWrappersMode ScenarioOutlineAutomationWrappers { get; set; } = ScenarioOutlineAutomationWrappersMode.IterateThroughExamples;

		/// <summary>
		/// Wrapper methods get this prefix unless configuration sets another.
		/// </summary>
		public string WrapperMethodPrefix { get; set; } = "_BelroDorWrapper_";

		public string WrapperMethodCategory { get; set; } = "BelroDorWrapper";

		public void CheckConfiguration()
		{
			// no checks yet
		}
	}
}
