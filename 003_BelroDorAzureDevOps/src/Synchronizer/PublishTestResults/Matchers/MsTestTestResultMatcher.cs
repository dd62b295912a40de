/*
 * Finds results from adapters whose type name contains "mstest", comparing definitions against
 * identifier forms of the feature and scenario names built by ToIdentifier. A class name must end
 * with a dot, the feature identifier and "Feature". A null class name never matches.
 */
using TechTalk.SpecFlow.Tracing;
using System;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
{
    public class MsTestTestResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public TestRunner TestRunner => TestRunner.MsTest;

        public bool CanMatch(string adapterTypeName)
        {
            return adapterTypeName.IndexOf("mstest", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            string classNameSuffix = "." + featureName.ToIdentifier() + "Feature";
            string methodName = scenarioName.ToIdentifier();
            return new MatchResultSelector($"classNameSuffix: {classNameSuffix}, methodName: {methodName}", td => td.MethodName == methodName && (td.ClassName?.EndsWith(classNameSuffix) ?? false));
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            string classNameSuffix = "." + featureName.ToIdentifier() + "Feature";
            // Outline examples are matched on Name rather than MethodName. The name must be the
            // escaped scenario identifier followed by an underscore and at least one more
            // character, so for an identifier X, "X_row1" matches while "X" alone does not.
            Regex testNameRe = new Regex("^" + Regex.Escape(scenarioName.ToIdentifier()) + @"_.+$");
            return new MatchResultSelector($"classNameSuffix: {classNameSuffix}, testNameRe: {testNameRe}", td => testNameRe.IsMatch(td.Name) && (td.ClassName?.EndsWith(classNameSuffix) ?? false));
        }
    }
}
