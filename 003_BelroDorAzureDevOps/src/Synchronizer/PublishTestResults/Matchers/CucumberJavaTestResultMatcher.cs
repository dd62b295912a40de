/*
 * Matches results from the adapter whose type name equals a fixed executor URI to feature
 * scenarios by exact name comparison, and leaves merging to the base class. Plain scenarios and
 * outlines use the same test, so every reported definition whose class name equals the feature
 * name and whose name equals the scenario name is collected and merged.
 */
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using System;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
{
    public class CucumberJavaTestResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public const string AdapterTypeName = "executor://cucumber.java/";

        public TestRunner TestRunner => TestRunner.CucumberJava;

        /// <summary>
        /// The whole adapter type name must equal the constant, ignoring case; other matchers
        /// accept a substring instead.
        /// </summary>
        public bool CanMatch(string adapterTypeName)
        {
            return AdapterTypeName.Equals(adapterTypeName, StringComparison.InvariantCultureIgnoreCase);
        }

        private static bool MatchFeatureName(TestRunUnitTestDefinition testDefinition, string featureName)
        {
            return testDefinition.ClassName == featureName;
        }

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            return new MatchResultSelector($"feature: {featureName}, scenario: {scenarioName}", td => MatchFeatureName(td, featureName) && td.Name == scenarioName);
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            return new MatchResultSelector($"feature: {featureName}, scenario outline: {scenarioName}", td => MatchFeatureName(td, featureName) && td.Name == scenarioName);
        }
    }
}
