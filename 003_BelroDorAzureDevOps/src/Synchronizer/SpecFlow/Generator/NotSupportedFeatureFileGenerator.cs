/*
 * Feature file generator for builds where code-behind generation cannot run. Each requested file
 * only produces trace warnings, and no file is generated.
 */
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.SpecFlow.Generator
{
    public class NotSupportedFeatureFileGenerator : IFeatureFileGenerator
    {
        private readonly BelroDorTracer _tracer;
        private readonly SummaryAggregator _summaryAggregator;
        /// <summary>
        /// Keeps the general explanation to once per generator instance, while the per-file warning
        /// repeats.
        /// </summary>
        private bool _warningHeaderPublished;

        public NotSupportedFeatureFileGenerator(BelroDorTracer tracer, SummaryAggregator summaryAggregator)
        {
            _tracer = tracer;
            _summaryAggregator = summaryAggregator;
        }

        public void GenerateFeatureFile(IFeatureFileInput featureFileInput)
        {
            // The flag is set before tracing, so the header is written at most once even across
            // many files.
            if (!_warningHeaderPublished)
            {
                _warningHeaderPublished = true;
                _tracer.TraceWarning("One or more feature files that require design-time code-behind file generation have changed, but the generation cannot be performed. Code-behind file generation is only supported using the .NET Framework version of BelroDor (NuGet package: BelroDor.AzureDevOps.Console). Please re-generate the feature files manually from Visual Studio.");
            }

            _tracer.TraceWarning($"Code-behind file generation for file '{featureFileInput.ProjectRelativePath}' skipped.");
        }

        public void Dispose()
        {
            // nothing to dispose
        }
    }
}
