/*
 * Matches scenarios to Hiptest results, where the loader already stores the feature name as the
 * class name and the cleaned scenario name as the test name. Scenarios and outlines are therefore
 * both found by plain equality on those two fields.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class HiptestTestResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public TestRunner TestRunner => TestRunner.Hiptest;

        public bool CanMatch(string adapterTypeName)
        {
            return adapterTypeName.IndexOf("hiptest", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace)
        {
            return new MatchResultSelector($"feature: {featureName}, scenario: {scenarioName}", 
                td => td.ClassName == featureName && td.Name == scenarioName);
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace)
        {
            return new MatchResultSelector($"feature: {featureName}, scenario: {scenarioName}",
                td => td.ClassName == featureName && td.Name == scenarioName);
        }
    }
}
