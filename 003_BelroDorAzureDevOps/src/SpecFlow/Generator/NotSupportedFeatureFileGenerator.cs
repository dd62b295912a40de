/*
 * Handles code-behind generation requests where generation cannot run: each requested file only
 * produces warnings and no file is generated.
 */
using System;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.SpecFlow.Generator
{
    public class NotSupportedFeatureFileGenerator : IFeatureFileGenerator
    {
        private readonly IBelroDorTracer _tracer;
        private bool _warningHeaderPublished;

        public NotSupportedFeatureFileGenerator(IBelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        public void GenerateFeatureFile(ISourceFile sourceFile)
        {
            // The explanatory header warning is written once per instance, on the first call;
            // every call, the first included, then adds a warning naming the skipped file.
            if (!_warningHeaderPublished)
            {
                _warningHeaderPublished = true;
                _tracer.TraceWarning(
                    "One or more feature files that require design-time code-behind file generation have changed, but the generation cannot be performed. " +
                    "Code-behind file generation is only supported using the .NET Framework version of BelroDor (NuGet package: BelroDor.AzureDevOps.Console). " +
                    "Please re-generate the feature files manually from Visual Studio.");
            }

            _tracer.TraceWarning(
                $"Code-behind file generation for file '{sourceFile.ProjectRelativePath}' skipped.");
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
