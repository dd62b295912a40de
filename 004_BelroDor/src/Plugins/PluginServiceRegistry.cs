/*
 * Abstract base for plugin service registries. It holds the five provider objects passed in at
 * construction. Subclasses decide how built-in services are looked up and how field value loaders
 * are registered.
 */
using BelroDor.Analyzing;
using BelroDor.Integration.FieldUpdaters;
using BelroDor.Integration.WI;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.PublishTestResults.Loaders;
using BelroDor.PublishTestResults.Matchers;

namespace BelroDor.Plugins
{
    public abstract class PluginServiceRegistry : IBelroDorServiceProvider
    {
        /// <summary>
        /// Subclasses return their built-in implementation of TService, or null/default when they
        /// have none.
        /// </summary>
        public abstract TService? GetBuiltInService<TService>();

        public BddProjectLoaderProvider BddProjectLoaderProvider { get; }
        public LocalTestCaseContainerParserProvider LocalTestCaseContainerParserProvider { get; }
        public LocalTestCaseAnalyzerProvider LocalTestCaseAnalyzerProvider { get; }
        public TestResultLoaderProvider TestResultLoaderProvider { get; }
        public TestResultMatcherProvider TestResultMatcherProvider { get; }

        /// <summary>
        /// The parameter order differs from the property order: the matcher provider comes before
        /// the loader provider, so positional callers must follow this signature.
        /// </summary>
        protected PluginServiceRegistry(BddProjectLoaderProvider bddProjectLoaderProvider,
            LocalTestCaseContainerParserProvider localTestCaseContainerParserProvider,
            LocalTestCaseAnalyzerProvider localTestCaseAnalyzerProvider,
            TestResultMatcherProvider testResultMatcherProvider,
            TestResultLoaderProvider testResultLoaderProvider)
        {
            BddProjectLoaderProvider = bddProjectLoaderProvider;
            LocalTestCaseContainerParserProvider = localTestCaseContainerParserProvider;
            LocalTestCaseAnalyzerProvider = localTestCaseAnalyzerProvider;
            TestResultMatcherProvider = testResultMatcherProvider;
            TestResultLoaderProvider = testResultLoaderProvider;
        }

        /// <summary>
        /// Subclasses decide how the loader type is stored under the given name.
        /// </summary>
        public abstract void RegisterFieldValueLoader<TFieldValueLoader>(string name) where TFieldValueLoader : class, IFieldValueLoader;
        /// <summary>
        /// Explicit interface member: only callers typed as IBelroDorServiceProvider see
        /// GetService, and it simply forwards to GetBuiltInService.
        /// </summary>
        TService? IBelroDorServiceProvider.GetService<TService>() where TService : default => this.GetBuiltInService<TService>();
    }
}
