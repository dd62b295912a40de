/*
 * Describes the test result file to publish, with a format that defaults to TrxDefault, and checks
 * that a set file path exists.
 */
using System;

namespace BelroDor.AzureDevOps.Configuration
{
    public class TestResultConfiguration
    {
        public string? FilePath { get; set; }
        public string[] AttachedFiles { get; set; } = new string[] { };
        public string FileFormat { get; set; } = TestResultFileFormat.TrxDefault;

        /// <summary>
        /// Case-insensitive, like FeatureFileSourceConfiguration.IsType.
        /// </summary>
        public bool IsFileFormat(string fileFormat)
        {
            return fileFormat.Equals(FileFormat, StringComparison.InvariantCultureIgnoreCase);
        }

        public void CheckConfiguration()
        {
            // A null path passes. LoadSingle in the loader has already rewritten FilePath as
            // absolute against the config file's folder.
            BelroDorConfigurationLoader.CheckPathExists(this.FilePath, "publishTestResults/testResult/filePath", false);
        }
    }
}
