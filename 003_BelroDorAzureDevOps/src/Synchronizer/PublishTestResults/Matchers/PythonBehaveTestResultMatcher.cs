/*
 * Matches results from the adapter whose type name equals a fixed executor URI. A definition
 * belongs to the feature when its class name is the feature name or ends with a dot followed by
 * the feature name. Plain scenarios also need the exact scenario name.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
{
    public class PythonBehaveTestResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public const string AdapterTypeName = "executor://behave/";

        public TestRunner TestRunner => TestRunner.PythonBehave;

        public bool CanMatch(string adapterTypeName)
        {
            return AdapterTypeName.Equals(adapterTypeName, StringComparison.InvariantCultureIgnoreCase);
        }

        private static bool MatchFeatureName(TestRunUnitTestDefinition testDefinition, string featureName)
        {
            return testDefinition.ClassName == featureName || testDefinition.ClassName.EndsWith("."+ featureName);
        }

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            return new MatchResultSelector($"feature: {featureName}, scenario: {scenarioName}", td => MatchFeatureName(td, featureName) && td.Name == scenarioName);
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            // Outline examples are recognized by the scenario name followed by " --", so "Add
            // numbers -- row 1" belongs to outline "Add numbers" while "Add numbers" alone does
            // not.
            return new MatchResultSelector($"feature: {featureName}, scenario outline: {scenarioName}", td => MatchFeatureName(td, featureName) && td.Name.StartsWith(scenarioName + " --"));
        }
    }
}
