using System;
using System.IO;
using System.Linq;
using BoDi;
using BelroDor.Configuration;
using BelroDor.Gherkin;
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Tracing;

namespace BelroDor.SpecFlow
{
    public class SimpleTestMethodLocator : ITestMethodLocator
    {
        /// <summary>
        /// Length cap applied to automated test names; the warning text below attributes it to
        /// Azure DevOps.
        /// </summary>
        public const int AutomatedTestNameLimit = 256;

        private readonly BelroDorConfiguration _configuration;
        private readonly IBelroDorTracer _tracer;

        public SimpleTestMethodLocator(BelroDorConfiguration configuration, IBelroDorTracer tracer)
        {
            _configuration = configuration;
            _tracer = tracer;
        }

        public AutomationSettings FindTestMethod(SyncSettings settings, TestCaseSyncContext testCaseSyncContext)
        {
            // Also yields the .NET project; when it is null, Default and the .NET-related
            // strategies come back as InPlaceAtGherkinLevel.
            TestExecutionStrategy testExecutionStrategy = GetEffectiveExecutionStrategy(testCaseSyncContext, out DotNetBddProject specFlowProject);
            if (testExecutionStrategy == TestExecutionStrategy.InPlaceAtGherkinLevel)
                return GetPseudoAutomationSettings(testCaseSyncContext, testExecutionStrategy);

            ScenarioLocalTestCase scenarioLocalTestCase = testCaseSyncContext.LocalTestCase.AsScenarioLocalTestCase();
            string defaultNamespace = specFlowProject.DefaultNamespace;
            // Storage is the assembly file name; e.g. assembly "Shop.Specs" gives
            // "Shop.Specs.dll".
            var automatedStorage = specFlowProject.AssemblyName + ".dll";
            var targetNamespace = GetTargetNamespace(testCaseSyncContext.SourceFile, defaultNamespace);
            // The class name is the feature name passed through ToIdentifier with "Feature"
            // appended.
            var automatedTestClassName = scenarioLocalTestCase.Feature.Name.ToIdentifier() + "Feature";
            var testMethodName = GetAutomatedMethodName(scenarioLocalTestCase, testExecutionStrategy);
            string fullTestMethodName = targetNamespace + "." + automatedTestClassName + "." + testMethodName;
            var automatedTestName = TrimAutomatedTestName(fullTestMethodName, out var trimmed);
            // Truncation only matters for strategies that filter test methods by name or property
            // in suites; for the others the cut name is kept without a warning.
            if (trimmed && IsSuiteBasedAutomation(testExecutionStrategy))
            {
                _tracer.TraceWarning("The full name of the test method for the scenario exceeds the maximum length allowed by Azure DevOps. " +
                                "The value has been trimmed, but this way the test-suite based execution will not work for this scenario " +
                                "(publishing test results with the BelroDor publish-test-results command will work). " +
                                "If the suite-based execution is not needed, you should set the 'synchronization/automation/testExecutionStrategy' setting " +
                                "to 'assembly' (this is the default). If you need to run tests through test suites, you should make the default namespace, " +
                                "the feature name or the scenario name shorter. The untrimmed value was: '" + fullTestMethodName + "'.");
            }

            return new AutomationSettings(automatedStorage, automatedTestName, GetAutomatedTestType(testExecutionStrategy, specFlowProject));
        }

        private TestExecutionStrategy GetEffectiveExecutionStrategy(TestCaseSyncContext testCaseSyncContext, out DotNetBddProject specFlowProject)
        {
            specFlowProject = testCaseSyncContext.BddProject.AsSpecFlowProjectForSynchronizingAutomation(false);
            TestExecutionStrategy testExecutionStrategy = _configuration.Synchronization.Automation.TestExecutionStrategy;
            // Default resolves to Assembly when a .NET project exists and to InPlaceAtGherkinLevel
            // otherwise.
            if (testExecutionStrategy == TestExecutionStrategy.Default)
                testExecutionStrategy = specFlowProject != null
                    ? TestExecutionStrategy.Assembly
                    : TestExecutionStrategy.InPlaceAtGherkinLevel;
            // An explicitly configured .NET strategy cannot run without a .NET project, so it
            // falls back to in-place Gherkin execution.
            if (specFlowProject == null && IsDotNetRelatedStrategy(testExecutionStrategy))
                testExecutionStrategy = TestExecutionStrategy.InPlaceAtGherkinLevel;
            return testExecutionStrategy;
        }

        private string GetAutomatedTestType(TestExecutionStrategy strategy, DotNetBddProject dotNetBddProject)
        {
            // A configured test type takes precedence over every strategy-based default.
            if (_configuration.Synchronization.Automation.AutomatedTestType != null)
                return _configuration.Synchronization.Automation.AutomatedTestType;

            // Without an override, in-place gives Gherkin. Assembly gives SpecFlow on a SpecFlow
            // project and Gherkin otherwise. Every other strategy, including both suite-based
            // ones, gives Unit Test.
            return strategy switch
            {
                TestExecutionStrategy.InPlaceAtGherkinLevel => "Gherkin",
                TestExecutionStrategy.Assembly => (dotNetBddProject != null && dotNetBddProject.IsSpecFlowProject()) ? "SpecFlow" : "Gherkin",
                _ => "Unit Test"
            };
        }

        private bool IsDotNetRelatedStrategy(TestExecutionStrategy strategy)
        {
            return strategy == TestExecutionStrategy.Assembly || IsSuiteBasedAutomation(strategy);
        }

        private bool IsSuiteBasedAutomation(TestExecutionStrategy strategy)
        {
            return strategy == TestExecutionStrategy.TestMethodsFilteredByTestName || strategy == TestExecutionStrategy.TestMethodsFilteredByTestProperty;
        }

        private string? TrimAutomatedTestName(string? value, out bool trimmed)
        {
            // Null passes through untrimmed; e.g. a 300-character name returns its first 256
            // characters with trimmed set to true.
            if (value != null && value.Length > AutomatedTestNameLimit)
            {
                trimmed = true;
                return value.Substring(0, AutomatedTestNameLimit);
            }

            trimmed = false;
            return value;
        }

        private AutomationSettings GetPseudoAutomationSettings(TestCaseSyncContext testCaseSyncContext, TestExecutionStrategy strategy)
        {
            // With no project-relative path on the source file, storage falls back to the
            // container name.
            return new AutomationSettings(
                testCaseSyncContext.SourceFile.ProjectRelativePath ?? testCaseSyncContext.LocalTestCaseContainer.Name,
                TrimAutomatedTestName(testCaseSyncContext.LocalTestCase.Name, out _),
                GetAutomatedTestType(strategy, null));
        }

        private string GetTargetNamespace(ISourceFile sourceFile, string defaultNamespace)
        {
            // A non-empty custom namespace on a .NET source file replaces the folder-derived
            // namespace entirely.
            if (sourceFile is DotNetProjectSourceFile { GeneratorCustomNamespace: { Length: > 0 } } dotNetProjectSourceFile)
                return dotNetProjectSourceFile.GeneratorCustomNamespace;

            string targetNamespace = defaultNamespace;
            string targetSubNamespace = Path.GetDirectoryName(sourceFile.ProjectRelativePath);
            // Leading slashes, backslashes and dots are stripped, then each folder segment is
            // passed through ToIdentifier and the results are joined with dots. E.g. file
            // "Features/Shop/Cart.feature" gives two segments, Features and Shop, appended after
            // the default namespace.
            string targetSubNamespace2 = string.IsNullOrEmpty(targetSubNamespace) ? null : string.Join(".", targetSubNamespace.TrimStart('\\', '/', '.').Split('\\', '/').Select(f => f.ToIdentifier()).ToArray());
            if (!string.IsNullOrEmpty(targetSubNamespace2))
                targetNamespace += "." + targetSubNamespace2;
            return targetNamespace;
        }

        protected virtual string GetAutomatedMethodName(ScenarioLocalTestCase scenarioLocalTestCase, TestExecutionStrategy strategy)
        {
            string automatedTestName = scenarioLocalTestCase.Scenario.Name.ToIdentifier();
            switch (strategy)
            {
                case TestExecutionStrategy.TestMethodsFilteredByTestName:
                    // Only name-filtered suite execution points scenario outlines at a wrapper
                    // method, whose name carries the configured prefix.
                    return scenarioLocalTestCase.IsScenarioOutline ? GetWrapperMethodPrefix() + automatedTestName : automatedTestName;
                default:
                    return automatedTestName;
            }
        }

        protected virtual string GetWrapperMethodPrefix()
        {
            // With outline wrappers turned off the prefix is empty, so the plain scenario method
            // name is used.
            if (_configuration.SpecFlow.ScenarioOutlineAutomationWrappers == ScenarioOutlineAutomationWrappersMode.None)
                return string.Empty;

            return _configuration.SpecFlow.WrapperMethodPrefix;
        }
    }
}
