/*
 * Picks the project loader that matches the configured feature file source type and hands it the
 * shared settings, plus the tracer or standard input reader only for the loader that takes one.
 * Each call builds a new loader; nothing is cached between calls.
 */
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class BddProjectLoaderFactory : IBddProjectLoaderFactory
    {
        private readonly SyncSettings _settings;
        private readonly IStdInReader _stdInReader;
        private readonly BelroDorTracer _belroDorTracer;

        public BddProjectLoaderFactory(SyncSettings settings, IStdInReader stdInReader, BelroDorTracer belroDorTracer)
        {
            _settings = settings;
            _stdInReader = stdInReader;
            _belroDorTracer = belroDorTracer;
        }

        public IBddProjectLoader CreateProjectLoader()
        {
            // ListFile and StdIn share one loader, which checks the type again itself to decide
            // where to read its lines from. Any other value throws NotSupportedException carrying
            // the type name.
            switch (_settings.Configuration.Local.FeatureFileSource.Type)
            {
                case FeatureFileSourceType.ProjectFile:
                    return new SpecFlowProjectFileLoader(_settings, _belroDorTracer);

                case FeatureFileSourceType.Folder:
                    return new FolderProjectLoader(_settings);

                case FeatureFileSourceType.ListFile:
                case FeatureFileSourceType.StdIn:
                    return new FileListProjectLoader(_settings, _stdInReader);

                default:
                    throw new System.NotSupportedException(_settings.Configuration.Local.FeatureFileSource.Type.ToString());
            }
        }
    }
}
