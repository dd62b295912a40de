/*
 * Selects results of adapters whose type name contains "hiptest" in any case. A definition matches
 * only when its class name equals the feature name and its name equals the scenario name. The
 * outline selector applies the same exact comparison, so all outline examples reported under the
 * scenario name are gathered for the base class to merge.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
{
    public class HiptestTestResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public TestRunner TestRunner => TestRunner.Hiptest;

        public bool CanMatch(string adapterTypeName)
        {
            return adapterTypeName.IndexOf("hiptest", StringComparison.InvariantCultureIgnoreCase) >= 0;
        } 

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            return new MatchResultSelector($"feature: {featureName}, scenario: {scenarioName}", td => td.ClassName == featureName && td.Name == scenarioName);
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            return new MatchResultSelector($"feature: {featureName}, scenario: {scenarioName}", td => td.ClassName == featureName && td.Name == scenarioName);
        }
    }
}
