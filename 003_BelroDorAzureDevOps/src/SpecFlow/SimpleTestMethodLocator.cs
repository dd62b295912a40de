/*
 * Works out the automation settings (test storage, automated test name and test type) that a
 * synchronized test case gets. The configured execution strategy is first resolved against the
 * project. When there is no .NET BDD project for automation it falls back to
 * OnlyAutomationContainer, and the settings are built from the source file and the test case name.
 * Otherwise the name is assembled as namespace, feature class and scenario method, the assembly
 * file name comes from the project, and names over the Azure DevOps limit are cut to it.
 */
using System;
using System.IO;
using System.Linq;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Gherkin;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration.Diff;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.SpecFlow
{
    public class SimpleTestMethodLocator : ITestMethodLocator
    {
        /// <summary>
        /// https://docs.microsoft.com/en-us/rest/api/vsts/testplan/Test%20Case?view=vsts-rest-4.1#workitemtestcasefields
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
            var effectiveExecutionStrategy = GetEffectiveExecutionStrategy(testCaseSyncContext, out var specFlowProject);
            if (effectiveExecutionStrategy == TestExecutionStrategy.OnlyAutomationContainer)
                return GetPseudoAutomationSettings(testCaseSyncContext, effectiveExecutionStrategy);

            var scenarioLocalTestCase = testCaseSyncContext.LocalTestCase.AsScenarioLocalTestCase();

            string defaultNamespace = specFlowProject.DefaultNamespace;
            string assemblyFileName = specFlowProject.AssemblyName + ".dll";
            string targetNamespace = GetTargetNamespace(testCaseSyncContext.SourceFile, defaultNamespace);

            // The test class name is the feature name converted by ToIdentifier, with 'Feature'
            // appended.
            string automatedTestClassName = scenarioLocalTestCase.Feature.Name.ToIdentifier() + "Feature";
            string automatedTestMethodName = GetAutomatedMethodName(scenarioLocalTestCase, effectiveExecutionStrategy);

            string automatedTestName = targetNamespace + "." + automatedTestClassName + "." + automatedTestMethodName;
            // For example, a 300-character full name keeps only its first 256 characters and sets
            // trimmed. The warning is written only for the suite-based strategies, AssemblyPerRule
            // and PerScenario; for other strategies the name is trimmed without a warning.
            string trimmedAutomatedTestName = TrimAutomatedTestName(automatedTestName, out var trimmed);
            if (trimmed && IsSuiteBasedAutomation(effectiveExecutionStrategy))
                _tracer.TraceWarning(
                    "The full name of the test method for the scenario exceeds the maximum length allowed by Azure DevOps. The value has been trimmed, but this way the test-suite based execution will not work for this scenario (publishing test results with the BelroDor publish-test-results command will work). If the suite-based execution is not needed, you should set the 'synchronization/automation/testExecutionStrategy' setting to 'assembly' (this is the default). If you need to run tests through test suites, you should make the default namespace, the feature name or the scenario name shorter. The untrimmed value was: '" +
                    automatedTestName + "'.");

            return new AutomationSettings(assemblyFileName, trimmedAutomatedTestName,
                GetAutomatedTestType(effectiveExecutionStrategy, specFlowProject));
        }

        /// <summary>
        /// Resolves the Default strategy to Assembly when the context has a .NET BDD project for
        /// automation, and to OnlyAutomationContainer when it has none. A configured Assembly,
        /// AssemblyPerRule or PerScenario strategy is also replaced by OnlyAutomationContainer when
        /// there is no such project. The project, possibly null, is returned through
        /// specFlowProject.
        /// </summary>
        private TestExecutionStrategy GetEffectiveExecutionStrategy(
            TestCaseSyncContext testCaseSyncContext, out DotNetBddProject specFlowProject)
        {
            specFlowProject = testCaseSyncContext.BddProject.AsSpecFlowProjectForSynchronizingAutomation();

            var effectiveExecutionStrategy = _configuration.Synchronization.Automation.TestExecutionStrategy;
            if (effectiveExecutionStrategy == TestExecutionStrategy.Default)
                effectiveExecutionStrategy = specFlowProject != null
                    ? TestExecutionStrategy.Assembly
                    : TestExecutionStrategy.OnlyAutomationContainer;

            if (specFlowProject == null && IsDotNetRelatedStrategy(effectiveExecutionStrategy))
                effectiveExecutionStrategy = TestExecutionStrategy.OnlyAutomationContainer;
            return effectiveExecutionStrategy;
        }

        /// <summary>
        /// A configured AutomatedTestType always wins. Otherwise Assembly gives 'SpecFlow' for a
        /// SpecFlow project and 'Gherkin' for any other or missing project, OnlyAutomationContainer
        /// gives 'Gherkin', and every other strategy gives 'Unit Test'.
        /// </summary>
        private string GetAutomatedTestType(
            TestExecutionStrategy strategy, DotNetBddProject dotNetBddProject)
        {
            if (_configuration.Synchronization.Automation.AutomatedTestType != null)
                return _configuration.Synchronization.Automation.AutomatedTestType;

            switch (strategy)
            {
                case TestExecutionStrategy.Assembly:
                    return dotNetBddProject != null && dotNetBddProject.IsSpecFlowProject()
                        ? "SpecFlow"
                        : "Gherkin";
                case TestExecutionStrategy.OnlyAutomationContainer:
                    return "Gherkin";
                default:
                    return "Unit Test";
            }
        }

        private bool IsDotNetRelatedStrategy(TestExecutionStrategy strategy)
        {
            return strategy == TestExecutionStrategy.Assembly || IsSuiteBasedAutomation(strategy);
        }

        private bool IsSuiteBasedAutomation(TestExecutionStrategy strategy)
        {
            return strategy == TestExecutionStrategy.AssemblyPerRule ||
                   strategy == TestExecutionStrategy.PerScenario;
        }

        private string TrimAutomatedTestName(string value, out bool trimmed)
        {
            // Because of the null-conditional check, a null value passes through as null with
            // trimmed set to false.
            if (value?.Length > AutomatedTestNameLimit)
            {
                trimmed = true;
                return value.Substring(0, AutomatedTestNameLimit);
            }

            trimmed = false;
            return value;
        }

        /// <summary>
        /// Uses the source file path (or the container name) as storage and the test case name as automated test name,
        /// without a test assembly behind them.
        /// </summary>
        private AutomationSettings GetPseudoAutomationSettings(TestCaseSyncContext testCaseSyncContext, TestExecutionStrategy strategy)
        {
            // Storage falls back to the container name when the source file has no
            // project-relative path. The trimmed flag is discarded, so no length warning is raised
            // here, and the test type is chosen as if there were no project.
            return new AutomationSettings(
                testCaseSyncContext.SourceFile.ProjectRelativePath ?? testCaseSyncContext.LocalTestCaseContainer.Name,
                TrimAutomatedTestName(testCaseSyncContext.LocalTestCase.Name, out _),
                GetAutomatedTestType(strategy, null));
        }

        /// <summary>
        /// A custom generator namespace on a .NET project source file takes precedence. Otherwise
        /// the folder part of the file's project-relative path is appended to the default
        /// namespace: leading slashes, backslashes and dots are removed, each folder is converted
        /// by ToIdentifier, and the parts are joined with dots. A file at the project root keeps
        /// the default namespace unchanged.
        /// </summary>
        private string GetTargetNamespace(ISourceFile sourceFile, string defaultNamespace)
        {
            if (sourceFile is DotNetProjectSourceFile dotNetSourceFile &&
                !string.IsNullOrEmpty(dotNetSourceFile.GeneratorCustomNamespace))
                return dotNetSourceFile.GeneratorCustomNamespace;

            string targetNamespace = defaultNamespace;

            string sourceFileDir = Path.GetDirectoryName(sourceFile.ProjectRelativePath);
            string namespaceSuffix = string.IsNullOrEmpty(sourceFileDir)
                ? null
                : string.Join(".", sourceFileDir
                    .TrimStart('\\', '/', '.')
                    .Split(new[] { '\\', '/' })
                    .Select(f => f.ToIdentifier()).ToArray());
            if (!string.IsNullOrEmpty(namespaceSuffix))
                targetNamespace += "." + namespaceSuffix;
            return targetNamespace;
        }

        protected virtual string GetAutomatedMethodName(ScenarioLocalTestCase scenarioLocalTestCase,
            TestExecutionStrategy strategy)
        {
            // Only PerScenario treats scenario outlines differently, putting the wrapper prefix in
            // front of the scenario name; plain scenarios and all other strategies use the
            // converted scenario name as is.
            string methodName = scenarioLocalTestCase.Scenario.Name.ToIdentifier();

            switch (strategy)
            {
                case TestExecutionStrategy.PerScenario:
                    if (!scenarioLocalTestCase.IsScenarioOutline)
                        return methodName;
                    string wrappersPrefix = GetWrapperMethodPrefix();
                    return wrappersPrefix + methodName;
                default:
                    return methodName;
            }
        }

        /// <summary>
        /// The prefix is empty when scenario outline automation wrappers are disabled, so
        /// PerScenario outlines then keep the plain method name.
        /// </summary>
        protected virtual string GetWrapperMethodPrefix() =>
            _configuration.SpecFlow.ScenarioOutlineAutomationWrappers == ScenarioOutlineAutomationWrappersMode.Disabled
                ? string.Empty
                : _configuration.SpecFlow.WrapperMethodPrefix;
    }
}
