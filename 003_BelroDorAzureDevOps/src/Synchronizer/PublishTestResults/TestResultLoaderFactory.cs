/*
 * Chooses a result loader from the file extension, ignoring case: '.trx' gives the TRX loader and
 * '.json' the Hiptest loader. Any other or missing extension traces a warning and falls back to
 * the TRX loader.
 */
using System.IO;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class TestResultLoaderFactory
    {
        private readonly BelroDorTracer _tracer;

        public TestResultLoaderFactory(BelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        public ITestResultLoader CreateTestResultLoader(string resultFilePath)
        {
            var extension = Path.GetExtension(resultFilePath)?.ToLowerInvariant();
            switch (extension)
            {
                case ".trx": return new TrxLoader(_tracer);
                case ".json": return new HiptestResultLoader(_tracer);
            }

            _tracer?.TraceWarning($"Unable to detect test result loader from extension '{extension}'. Using TRX loader.");
            return new TrxLoader(_tracer);
        }
    }
}
