namespace BelroDor.AzureDevOps.Configuration
{
    public class TestResultConfiguration
    {
        public string? FilePath { get; set; }
        public string[] AttachedFiles { get; set; } = new string[] { };
        public TestResultFileFormat FileFormat { get; set; }

        /// <summary>
        /// Checks only the result file path; it is expected to be full by this point.
        /// </summary>
        public void CheckConfiguration()
        {
            BelroDorConfigurationLoader.CheckPathExists(this.FilePath, "publishTestResults/testResult/filePath", false);
        }
    }
}
