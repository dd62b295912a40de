/*
 * Supplies OutlineMergingMatcher with xUnit selectors that pick test definitions by class-name
 * suffix and test name. Plain scenarios need an exact name match, while scenario outline examples
 * match the scenario name followed by parenthesized arguments.
 */
using System;
using System.Text.RegularExpressions;
using TechTalk.SpecFlow.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class XUnitTestRunnerResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public TestRunner TestRunner => TestRunner.XUnit;

        public bool CanMatch(string adapterTypeName)
        {
            // A case-insensitive substring test, so any adapter type name containing "xunit" is
            // accepted.
            return adapterTypeName.IndexOf("xunit", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace)
        {
            // The leading dot forces a whole final name segment: if the identifier is Calculator,
            // "Tests.CalculatorFeature" matches but "Tests.MyCalculatorFeature" does not.
            string classNameSuffix = "." + featureName.ToIdentifier() + "Feature";
            return new MatchResultSelector(
                $"classNameSuffix: {classNameSuffix}, methodName: {scenarioName}",
                td => td.Name == scenarioName && (td.ClassName?.EndsWith(classNameSuffix) ?? false));
        }
        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace)
        {
            string classNameSuffix = "." + featureName.ToIdentifier() + "Feature";
            // Escaping makes punctuation in the scenario name literal, and arguments must be
            // non-empty: "Add(a: 1)" matches the scenario "Add", but "Add" and "Add()" do not.
            Regex testNameRe = new Regex("^" + Regex.Escape(scenarioName) + @"\(.+\)$");
            return new MatchResultSelector(
                $"classNameSuffix: {classNameSuffix}, testNameRe: {testNameRe}",
                td => testNameRe.IsMatch(td.Name) && (td.ClassName?.EndsWith(classNameSuffix) ?? false));
        }
    }
}
