/*
 * Builds the loader for a result file. When the format is Default, it is first inferred from the
 * file extension; the format is then mapped to a new loader that shares the factory's tracer.
 */
using System.IO;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Loaders
{
    public class TestResultLoaderFactory
    {
        private readonly BelroDorTracer _tracer;

        public TestResultLoaderFactory(BelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        public ITestResultLoader CreateTestResultLoader(string resultFilePath, TestResultFileFormat fileFormat)
        {
            // Only ".trx" and ".json" are recognised, case-insensitively, so "Results.TRX" becomes
            // Trx. Every XML-based format, NUnit included, must be named explicitly or a
            // BelroDorException is thrown; a path without an extension reports ''.
            if (fileFormat == TestResultFileFormat.Default)
            {
                var extension = Path.GetExtension(resultFilePath)?.ToLowerInvariant();
                switch (extension)
                {
                    case ".trx":
                        fileFormat = TestResultFileFormat.Trx;
                        break;
                    case ".json":
                        fileFormat = TestResultFileFormat.HiptestJson;
                        break;
                    default:
                        throw new BelroDorException($"Unable to detect test result loader from extension '{extension}'. Please specify file format!");
                }
            }

            return CreateTestResultLoader(fileFormat);
        }

        private ITestResultLoader CreateTestResultLoader(TestResultFileFormat fileFormat)
        {
            // A format outside this list is treated as a configuration problem and throws
            // BelroDorConfigurationException, not the detection error above.
            switch (fileFormat)
            {
                case TestResultFileFormat.Trx:
                    return new TrxLoader(_tracer);
                case TestResultFileFormat.HiptestJson:
                    return new HiptestResultLoader(_tracer);
                case TestResultFileFormat.PythonBehaveXml:
                    return new PythonBehaveResultLoader(_tracer);
                case TestResultFileFormat.PyTestBddXml:
                    return new PyTestBddResultLoader(_tracer);
                case TestResultFileFormat.CucumberJavaJUnitXml:
                    return new CucumberJavaJUnitXmlResultLoader(_tracer);
                case TestResultFileFormat.SpecFlowNUnitXml:
                    return new NUnitXmlResultLoader(_tracer);
                default:
                    throw new BelroDorConfigurationException($"Unknown test result format: {fileFormat}");
            }
        }
    }
}
