/*
 * Works out which compiled test method automates a scenario, following the naming that
 * SpecFlow-generated code uses. Assembly name and default namespace come from the scenario's
 * SpecFlow project. The namespace is either the feature file's custom tool namespace or the
 * default namespace extended by the file's folder path. The class is the feature name as an
 * identifier plus 'Feature'. The method name is the scenario name as an identifier, with an
 * optional wrapper prefix for scenario outlines under one execution strategy. The two virtual
 * methods let subclasses change only the method naming.
 */
using System.IO;
using System.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using TechTalk.SpecFlow.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.SpecFlow
{
    public class SimpleTestMethodLocator : ITestMethodLocator
    {
        private readonly BelroDorConfiguration _configuration;

        public SimpleTestMethodLocator(BelroDorConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Example: default namespace 'App', file 'Features/Login.feature', feature 'Login' and
        /// scenario 'Sign in' give 'App.' plus the identifier of 'Features', then '.LoginFeature.'
        /// and the identifier of 'Sign in'. The assembly name always has '.dll' appended.
        /// </summary>
        public AutomationSettings FindTestMethod(SyncSettings settings, ScenarioSyncContext scenarioSyncContext)
        {
            var specFlowProject = scenarioSyncContext.BddProject.AsSpecFlowProjectForSynchronizingAutomation();
            string projectNamespace = specFlowProject.DefaultNamespace;
            string assemblyName = specFlowProject.AssemblyName + ".dll";
            string targetNamespace = GetTargetNamespace(scenarioSyncContext.FeatureFileInput, projectNamespace);
            string featureClassName = scenarioSyncContext.Feature.Name.ToIdentifier() + "Feature";
            string scenarioName = GetAutomatedMethodName(scenarioSyncContext);

            return new AutomationSettings
            {
                AssemblyFileName = assemblyName,
                TestMethodName = targetNamespace + "." + featureClassName + "." + scenarioName
            };
        }

        private string GetTargetNamespace(IFeatureFileInput featureFileInput, string defaultNamespace)
        {
            // A non-empty custom tool namespace replaces the whole computed namespace, including
            // the default namespace.
            if (featureFileInput is CodeGenerationSupportedFeatureFileInput featureFileInputWithCustomNamespace &&
                  !string.IsNullOrEmpty(featureFileInputWithCustomNamespace.CustomToolNamespace))
                return featureFileInputWithCustomNamespace.CustomToolNamespace;

            string targetNamespace = defaultNamespace;
            string featureFileFolder = Path.GetDirectoryName(featureFileInput.ProjectRelativePath);

            // Leading separators and dots are trimmed so that './Features' gives 'Features'. Each
            // folder level is turned into an identifier and joined with dots. A file in the
            // project root yields null.
            string fileTargetNamespace = string.IsNullOrEmpty(featureFileFolder) ? null :
                string.Join(".", featureFileFolder
                    .TrimStart('\\', '/', '.')
                    .Split('\\', '/')
                    .Select(f => f.ToIdentifier())
                    .ToArray());

            if (!string.IsNullOrEmpty(fileTargetNamespace))
                targetNamespace += "." + fileTargetNamespace;

            return targetNamespace;
        }

        /// <summary>
        /// A wrapper prefix is added only for scenario outlines under the suite-based strategy with
        /// outline wrappers. Plain scenarios, and every scenario under other strategies, use the
        /// bare identifier.
        /// </summary>
        protected virtual string GetAutomatedMethodName(ScenarioSyncContext scenarioSyncContext)
        {
            var scenarioName = scenarioSyncContext.Scenario.Name.ToIdentifier();
            if (_configuration.Synchronization.Automation.TestExecutionStrategy ==
                TestExecutionStrategy.TestSuiteBasedExecutionWithScenarioOutlineWrappers)
            {
                if (!scenarioSyncContext.IsScenarioOutline)
                    return scenarioName;

                return this.GetWrapperMethodPrefix() + scenarioName;
            }

            return scenarioName;
        }

        /// <summary>
        /// Hidden wrappers contribute no prefix; otherwise the configured WrapperMethodPrefix is
        /// used as is.
        /// </summary>
        protected virtual string GetWrapperMethodPrefix()
        {
            if (_configuration.SpecFlow.ScenarioOutlineAutomationWrappers
                == ScenarioOutlineAutomationWrappers.Hidden)
            {
                return string.Empty;
            }

            return _configuration.SpecFlow.WrapperMethodPrefix;
        }
    }
}
