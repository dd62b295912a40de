/*
 * Builds selectors for MsTest results, where a scenario appears as a method on a class whose name
 * ends with the feature's identifier form plus 'Feature'.
 */
using System;
using System.Text.RegularExpressions;
using TechTalk.SpecFlow.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class MsTestTestResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public TestRunner TestRunner => TestRunner.MsTest;

        public bool CanMatch(string adapterTypeName)
        {
            return adapterTypeName.IndexOf("mstest", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace)
        {
            // The leading dot makes the suffix match only a whole last class-name segment, so a
            // feature 'Login' does not match a class ending in 'MyLoginFeature'.
            var classNameSuffix = "." + featureName.ToIdentifier() + "Feature";
            var methodName = scenarioName.ToIdentifier();
            return new MatchResultSelector($"classNameSuffix: {classNameSuffix}, methodName: {methodName}", 
                td => td.MethodName == methodName && (td.ClassName?.EndsWith(classNameSuffix) ?? false));
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace)
        {
            var classNameSuffix = "." + featureName.ToIdentifier() + "Feature";
            // Outline examples are matched on Name rather than MethodName. They start with the
            // scenario identifier and an underscore, and at least one character must follow.
            // Escaping keeps regex characters in the name literal.
            var testNameRe = new Regex("^" + Regex.Escape(scenarioName.ToIdentifier()) + @"_.+$");
            return new MatchResultSelector($"classNameSuffix: {classNameSuffix}, testNameRe: {testNameRe}",
                td => testNameRe.IsMatch(td.Name) && (td.ClassName?.EndsWith(classNameSuffix) ?? false));
        }
    }

}
