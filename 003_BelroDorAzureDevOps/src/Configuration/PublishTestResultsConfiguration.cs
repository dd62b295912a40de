/*
 * Options for publishing test results to a run. CheckConfiguration makes sure TestResult exists
 * and rejects a build platform or flavor given without a build reference. It then always validates
 * TestResult, and validates TestConfiguration and TestSuite only when they are set.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class PublishTestResultsConfiguration 
    {
        public TestConfigurationConfiguration TestConfiguration { get; set; }

        public string RunName { get; set; }

        public string RunComment { get; set; }

        public string TestResultComment { get; set; }

        public string TreatInconclusiveAs { get; set; }

        public TestResultConfiguration TestResult { get; set; } = new TestResultConfiguration();

        public TestSuiteConfiguration TestSuite { get; set; }

        public string  BuildPlatform { get; set; }
        public string BuildFlavor { get; set; }
        public string BuildNumber { get; set; }
        public int? BuildId { get; set; }



        private void FixEmptyContainers()
        {
            TestResult = TestResult ?? new TestResultConfiguration();
        }

        public void CheckConfiguration()
        {
            FixEmptyContainers();

            // A build reference is a BuildId or a non-null BuildNumber, and an empty BuildNumber
            // counts. For example, BuildPlatform "x64" with neither throws, while BuildId 42 or
            // BuildNumber "" lets it pass.
            if (!BuildId.HasValue && BuildNumber == null && !string.IsNullOrWhiteSpace(BuildPlatform))
                throw new BelroDorConfigurationException("The setting 'buildPlatform' can only be specified if a build number or ID is specified.");

            if (!BuildId.HasValue && BuildNumber == null && !string.IsNullOrWhiteSpace(BuildFlavor))
                throw new BelroDorConfigurationException("The setting 'buildFlavor' can only be specified if a build number or ID is specified.");

            TestConfiguration?.CheckConfiguration();
            TestResult.CheckConfiguration();
            TestSuite?.CheckConfiguration();
        }
    }
}
