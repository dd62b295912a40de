/*
 * Holds the five service providers that plugins extend by registering their own services, and lets
 * derived registries hand out built-in services by type.
 */
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.PublishTestResults.Loaders;
using BelroDor.AzureDevOps.PublishTestResults.Matchers;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Plugins
{
    public abstract class PluginServiceRegistry
    {
        public BddProjectLoaderProvider BddProjectLoaderProvider { get; }
        public LocalTestCaseContainerParserProvider LocalTestCaseContainerParserProvider { get; }
        public LocalTestCaseAnalyzerProvider LocalTestCaseAnalyzerProvider { get; }
        public TestResultLoaderProvider TestResultLoaderProvider { get; }
        public TestResultMatcherProvider TestResultMatcherProvider { get; }

        /// <summary>
        /// Parameter order differs from property order: the matcher provider comes before the
        /// loader provider, so positional callers must follow this signature.
        /// </summary>
        protected PluginServiceRegistry(BddProjectLoaderProvider bddProjectLoaderProvider, LocalTestCaseContainerParserProvider localTestCaseContainerParserProvider, LocalTestCaseAnalyzerProvider localTestCaseAnalyzerProvider, TestResultMatcherProvider testResultMatcherProvider, TestResultLoaderProvider testResultLoaderProvider)
        {
            BddProjectLoaderProvider = bddProjectLoaderProvider;
            LocalTestCaseContainerParserProvider = localTestCaseContainerParserProvider;
            LocalTestCaseAnalyzerProvider = localTestCaseAnalyzerProvider;
            TestResultMatcherProvider = testResultMatcherProvider;
            TestResultLoaderProvider = testResultLoaderProvider;
        }

        /// <summary>
        /// Implemented by derived registries; how an unknown service type is handled depends on
        /// that implementation.
        /// </summary>
        public abstract TService GetBuiltInService<TService>();
    }
}
