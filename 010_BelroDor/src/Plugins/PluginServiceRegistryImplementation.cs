/*
 * Exposes the built-in provider objects to plugins, and resolves or registers further services
 * through a BoDi object container. Service lookups go straight to the container with no caching of
 * their own. Field value loaders are registered under a name against IFieldValueLoader, so several
 * implementations can be registered side by side.
 */
using BelroDor.Analyzing;
using BelroDor.Integration;
using BelroDor.Integration.FieldUpdaters;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.PublishTestResults.Loaders;
using BelroDor.PublishTestResults.Matchers;
using BoDi;

namespace BelroDor.Plugins
{
    public class PluginServiceRegistryImplementation : IBelroDorServiceProvider, IPluginServiceRegistry
    {
        /// <summary>
        /// The container passed in at construction; every GetBuiltInService call and every loader
        /// registration goes through it.
        /// </summary>
        private readonly IObjectContainer ox;

        public PluginServiceRegistryImplementation(
            SyncProjectLoaderProvider projectLoaderProvider,
            SourceDocumentParserProvider sourceDocumentParserProvider,
            LocalArtifactAnalyzerProvider localArtifactAnalyzerProvider,
            TestResultMatcherProvider testResultMatcherProvider,
            TestResultLoaderProvider testResultLoaderProvider,
            IObjectContainer _objectContainer)
        {
            this.ox = _objectContainer;

            ProjectLoaderProvider = projectLoaderProvider;
            SourceDocumentParserProvider = sourceDocumentParserProvider;
            LocalArtifactAnalyzerProvider = localArtifactAnalyzerProvider;
            TestResultLoaderProvider = testResultLoaderProvider;
            TestResultMatcherProvider = testResultMatcherProvider;
        }

        public SyncProjectLoaderProvider ProjectLoaderProvider { get; }
        public SourceDocumentParserProvider SourceDocumentParserProvider { get; }
        public LocalArtifactAnalyzerProvider LocalArtifactAnalyzerProvider { get; }
        public TestResultLoaderProvider TestResultLoaderProvider { get; }
        public TestResultMatcherProvider TestResultMatcherProvider { get; }  

        /// <summary>
        /// Explicit implementation so callers holding only IBelroDorServiceProvider get the same
        /// container lookup as GetBuiltInService.
        /// </summary>
        TService IBelroDorServiceProvider.GetService<TService>()
        {
            return GetBuiltInService<TService>();
        }

        public TService GetBuiltInService<TService>()
        {
            // Whatever the container returns, or throws, for TService is passed straight back to
            // the caller.
            return ox.Resolve<TService>();
        }

        public void RegisterFieldValueLoader<TFieldValueLoader>(string name) where TFieldValueLoader : class, IFieldValueLoader
        {
            // Maps the given name to TFieldValueLoader as an IFieldValueLoader registration in the
            // container.
            ox.RegisterTypeAs<TFieldValueLoader, IFieldValueLoader>(name);
        }
    }
}
