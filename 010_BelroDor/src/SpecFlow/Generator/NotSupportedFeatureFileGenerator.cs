/*
 * Used where code-behind generation cannot run: it traces warnings instead of generating. The
 * first call also emits a general explanatory warning, and every call traces a per-file 'skipped'
 * warning. Dispose has nothing to release.
 */
using System;
using BelroDor.Projects;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.SpecFlow.Generator
{
    public class NotSupportedFeatureFileGenerator : IFeatureFileGenerator
    {
        private readonly IBelroDorTracer _tracer;
        /// <summary>
        /// Set on the first call so the general explanation appears only once per instance, however
        /// many files are skipped.
        /// </summary>
        private bool _warningHeaderPublished;

        public NotSupportedFeatureFileGenerator(IBelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        public void GenerateFeatureFile(ISourceFile sourceFile)
        {
            if (!_warningHeaderPublished)
            {
                _warningHeaderPublished = true;
                _tracer.TraceWarning(WarningCode.GeneratorPlatformNotSupported,
                                     "One or more feature files that require design-time code-behind file generation have changed, but the generation cannot be performed. Code-behind file generation is only supported using the .NET Framework version of BelroDor (NuGet package: BelroDor.AzureDevOps.Console). Please re-generate the feature files manually from Visual Studio.");
            }

            _tracer.TraceWarning(WarningCode.GeneratorPlatformNotSupported, $"Code-behind file generation for file '{sourceFile.ProjectRelativePath}' skipped.");
        }

        public void Dispose()
        {
        }
    }
}
