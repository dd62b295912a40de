/*
 * Code generation settings with defaults for wrapper names and outline handling; validation only
 * checks the generator folder through BelroDorConfigurationLoader.CheckPathExists.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class SpecFlowConfiguration
    {
        public string SpecFlowGeneratorFolder { get; set; }

        /// <summary>
        /// Nullable, so an unset value stays distinct from false.
        /// </summary>
        public bool? GenerateFeatureFileCodeBehinds { get; set; }

        public ScenarioOutlineAutomationWrappersMode ScenarioOutlineAutomationWrappers { get; set; } =
            ScenarioOutlineAutomationWrappersMode.IterateThroughExamples;

        public string WrapperMethodPrefix { get; set; } = "_BelroDorWrapper_";

        public string WrapperMethodCategory { get; set; } = "BelroDorWrapper";

        public void CheckConfiguration()
        {
            BelroDorConfigurationLoader.CheckPathExists(SpecFlowGeneratorFolder, "specFlow/specFlowGeneratorFolder", true);
        }
    }
}
