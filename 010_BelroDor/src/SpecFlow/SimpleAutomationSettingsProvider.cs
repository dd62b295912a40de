/*
 * Builds the automation settings for a synced test case: a test type taken from configuration or
 * chosen from the execution strategy and project kind, a name cut to a fixed length, a namespace
 * derived from the source location, and a method name that may get a wrapper prefix.
 * GetPseudoAutomationSettings combines storage, trimmed name and type without any .NET project, so
 * the type lookup gets null for the project. The configuration set in the constructor is read on
 * every call, so each method reflects the settings current at that moment.
 */
using BelroDor.Gherkin;
using BelroDor.Projects;
using BelroDor.Tracing;
using BelroDor.Configuration;
using BelroDor.Synchronization;
using Gherkin.Ast;
using BelroDor.Integration.AzureDevOps;
using System.Linq;

namespace BelroDor.SpecFlow
{
    public partial class SimpleAutomationSettingsProvider(BelroDorConfiguration _configuration, IBelroDorTracer _tracer) : IAutomationSettingsProvider
    {
        /// <summary>
        /// Maximum name length in characters; TrimAutomatedTestName cuts longer names to exactly
        /// this many.
        /// </summary>
        public const int AutomatedTestNameLimit = 256;

        /// <summary>
        /// A non-null configured type overrides the strategy mapping for every strategy; otherwise
        /// the switch decides, with strategies not listed falling back to "Unit Test".
        /// </summary>
        string GetAutomatedTestType(TestExecutionStrategy strategy, DotNetSyncProject dotNetSyncProject)
        {
            if (_configuration.Synchronization.Automation.AutomatedTestType != null)
                return _configuration.Synchronization.Automation.AutomatedTestType;

            return strategy switch
            {
                TestExecutionStrategy.ExternalTestProvider => "Unit Test",
                TestExecutionStrategy.ExternalSubTestProvider => "Unit Test",
                TestExecutionStrategy.BindingMethods => dotNetSyncProject != null && dotNetSyncProject.IsSpecFlowProject() ? "SpecFlow"
                    : dotNetSyncProject != null && dotNetSyncProject.IsReqnrollProject() ? "Reqnroll"
                    : "Gherkin",
                TestExecutionStrategy.BindingCodeBeside => "Gherkin",
                _ => "Unit Test"
            };
        }

        /// <summary>
        /// True for BindingMethods, ExternalTestProvider and ExternalSubTestProvider;
        /// BindingCodeBeside and any other value give false.
        /// </summary>
        bool IsDotNetRelatedStrategy(TestExecutionStrategy strategy)
        {
            return strategy == TestExecutionStrategy.BindingMethods || IsSuiteBasedAutomation(strategy);
        }

        bool IsSuiteBasedAutomation(TestExecutionStrategy strategy)
        {
            return strategy is TestExecutionStrategy.ExternalTestProvider or TestExecutionStrategy.ExternalSubTestProvider;
        }

        /// <summary>
        /// A 300-character name returns its first 256 characters with trimmed true; a null or short
        /// value is returned unchanged with trimmed false, since null?.Length compares as false.
        /// </summary>
        string TrimAutomatedTestName(string value, out bool trimmed)
        {
            if (value?.Length > AutomatedTestNameLimit)
            {
                trimmed = true;
                return value.Substring(0, AutomatedTestNameLimit);
            }

            trimmed = false;
            return value;
        }

        AutomationSettings GetPseudoAutomationSettings(BelroDor.Synchronization.IArtifactSyncContext artifactSyncContext, TestExecutionStrategy strategy)
        {
            return new AutomationSettings(
                GetAutomatedTestStorage(artifactSyncContext, strategy, null),
                TrimAutomatedTestName(artifactSyncContext.LocalArtifact.Name, out _),
                GetAutomatedTestType(strategy, null)
            );
        }

        /// <summary>
        /// A non-empty generator custom namespace wins outright; otherwise the source folder is
        /// turned into dotted parts appended to the default, e.g. default "MyTests" with folder
        /// "\Features\Login" gives "MyTests.Features.Login" when ToIdentifier leaves those parts
        /// unchanged.
        /// </summary>
        string GetTargetNamespace(ISourceReference sourceReference, string defaultNamespace)
        {
            string result;
            if (sourceReference is DotNetProjectSourceFile projectSourceFile && !string.IsNullOrEmpty(projectSourceFile.GeneratorCustomNamespace))
            {
                result = projectSourceFile.GeneratorCustomNamespace;
            }
            else
            {
                result = defaultNamespace;
                var namespaceExtension = sourceReference.GetFolder();
                if (!string.IsNullOrEmpty(namespaceExtension))
                {
                    // Leading slashes, backslashes and dots are trimmed so the split does not
                    // start with an empty part, and both separator styles are split.
                    var namespaceParts = namespaceExtension.TrimStart('\\', '/', '.').Split('\\', '/');
                    namespaceExtension = string.Join(".", namespaceParts.Select(f => f.ToIdentifier()).ToArray());
                }
                // Checked again because a missing folder leaves the default namespace without a
                // trailing dot.
                if (!string.IsNullOrEmpty(namespaceExtension))
                    result = result + "." + namespaceExtension;
            }
            return result;
        }

        /// <summary>
        /// Only scenario outlines under ExternalTestProvider get the wrapper prefix; every other
        /// case returns the plain identifier of the scenario name.
        /// </summary>
        protected virtual string GetAutomatedMethodName(ScenarioLocalTestCase scenarioLocalTestCase, TestExecutionStrategy strategy)
        {
            var methodName = scenarioLocalTestCase.Scenario.Name.ToIdentifier();

            if (strategy == TestExecutionStrategy.ExternalTestProvider)
            {
                if (!scenarioLocalTestCase.IsScenarioOutline)
                    return methodName;

                return GetWrapperMethodPrefix() + methodName;
            }

            return methodName;
        }

        /// <summary>
        /// Never mode returns an empty prefix, so outline method names then equal plain scenario
        /// method names.
        /// </summary>
        protected virtual string GetWrapperMethodPrefix()
        {
            if (_configuration.SpecFlow.ScenarioOutlineAutomationWrappers == ScenarioOutlineAutomationWrappersMode.Never)
                return string.Empty;

            return _configuration.SpecFlow.WrapperMethodPrefix;
        }
    }
}
