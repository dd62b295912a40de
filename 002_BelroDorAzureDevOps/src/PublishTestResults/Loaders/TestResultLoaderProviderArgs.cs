/*
 * Arguments for choosing and running a test result loader: the result configuration whose file
 * format loaders check, and the path of the result file to read.
 */
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders
{
    public class TestResultLoaderProviderArgs : ServiceArgs
    {
        public TestResultConfiguration TestResultConfiguration { get; }

        public string TestResultFilePath { get; }

        public TestResultLoaderProviderArgs(ISynchronizationContext synchronizationContext, TestResultConfiguration testResultConfiguration, string testResultFilePath)
            : base(synchronizationContext)
        {
            TestResultConfiguration = testResultConfiguration;
            TestResultFilePath = testResultFilePath;
        }

        public override string GetDescription()
        {
            // For a Trx format and path 'out/run.trx' this gives "Trx file ('out/run.trx')".
            return TestResultConfiguration.FileFormat + " file ('" + TestResultFilePath + "')";
        }
    }
}
