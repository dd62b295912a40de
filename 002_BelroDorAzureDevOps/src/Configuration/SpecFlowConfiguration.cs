/*
 * SpecFlow generation settings, with defaults for scenario outline wrappers; validation covers
 * only the generator folder path.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class SpecFlowConfiguration
    {
        public string SpecFlowGeneratorFolder { get; set; }
        public bool? GenerateFeatureFileCodeBehinds { get; set; }

        public ScenarioOutlineAutomationWrappersMode ScenarioOutlineAutomationWrappers { get; set; } = ScenarioOutlineAutomationWrappersMode.IterateThroughExamples;
        public string WrapperMethodPrefix { get; set; } = "_BelroDorWrapper_";
        public string WrapperMethodCategory { get; set; } = "BelroDorWrapper";

        public void CheckConfiguration()
        {
            // Wrapper mode, prefix and category are not validated; only the folder goes to the
            // loader's path check.
            BelroDorConfigurationLoader.CheckPathExists(SpecFlowGeneratorFolder, "specFlow/specFlowGeneratorFolder", true);
        }
    }
}
