/*
 * Service registry handed to plugins: the five providers go to the base registry, and built-in
 * services are looked up in the BoDi object container given at construction.
 */
using BoDi;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Gherkin;
using BelroDor.AzureDevOps.Integration;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.PublishTestResults.Loaders;
using BelroDor.AzureDevOps.PublishTestResults.Matchers;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration.Diff;

namespace BelroDor.AzureDevOps.Plugins
{
    public class PluginServiceRegistryImplementation : PluginServiceRegistry
    {
        /// <summary>
        /// The container that answers every GetBuiltInService request.
        /// </summary>
        private readonly IObjectContainer _objectContainer;

        public PluginServiceRegistryImplementation(
            BddProjectLoaderProvider bddProjectLoaderProvider,
            LocalTestCaseContainerParserProvider localTestCaseContainerParserProvider,
            LocalTestCaseAnalyzerProvider localTestCaseAnalyzerProvider,
            TestResultMatcherProvider testResultMatcherProvider,
            TestResultLoaderProvider testResultLoaderProvider,
            IObjectContainer objectContainer)
        : base(bddProjectLoaderProvider, localTestCaseContainerParserProvider, localTestCaseAnalyzerProvider,
                testResultMatcherProvider, testResultLoaderProvider)
        {
            _objectContainer = objectContainer;
        }

        /// <summary>
        /// Each request is forwarded to the container's Resolve for TService, so the services a
        /// plugin can obtain are those registered in that container.
        /// </summary>
        public override TService GetBuiltInService<TService>()
        {
            return _objectContainer.Resolve<TService>();
        }
    }
}
