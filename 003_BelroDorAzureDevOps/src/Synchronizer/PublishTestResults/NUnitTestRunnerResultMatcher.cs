/*
 * Builds selectors for NUnit results and accepts two naming forms at once. The old form uses the
 * identifier form with a 'Feature' class suffix; the new form uses the raw feature and scenario
 * names as written. A definition matching either form is selected.
 */
using System;
using System.Text.RegularExpressions;
using TechTalk.SpecFlow.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class NUnitTestRunnerResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public TestRunner TestRunner => TestRunner.NUnit;

        public bool CanMatch(string adapterTypeName)
        {
            return adapterTypeName.IndexOf("nunit", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace)
        {
            var oldClassNameSuffix = "." + featureName.ToIdentifier() + "Feature";
            var oldMethodName = scenarioName.ToIdentifier();

            var newClassNameSuffix = "." + featureName;
            var newMethodName = scenarioName;

            // The debug text shows only the old-form values, so a logged miss does not list the
            // new-form names that were also tried.
            return new MatchResultSelector($"classNameSuffix: {oldClassNameSuffix}, methodName: {oldMethodName}", 
                td => (td.MethodName == oldMethodName && (td.ClassName?.EndsWith(oldClassNameSuffix) ?? false))
                    || (td.MethodName == newMethodName && (td.ClassName?.EndsWith(newClassNameSuffix) ?? false)));
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace)
        {
            var oldClassNameSuffix = "." + featureName.ToIdentifier() + "Feature";
            // Outline examples are expected as the scenario name followed by a parenthesised
            // argument list, such as 'Add(1,2)' for identifier 'Add'. A bare 'Add()' does not
            // match, because .+ needs at least one character.
            var oldTestNameRe = new Regex("^" + Regex.Escape(scenarioName.ToIdentifier()) + @"\(.+\)$");

            var newClassNameSuffix = "." + featureName;
            var newTestNameRe = new Regex("^" + Regex.Escape(scenarioName) + @"\(.+\)$");

            return new MatchResultSelector($"classNameSuffix: {oldClassNameSuffix}, testNameRe: {oldTestNameRe}",
            td => (oldTestNameRe.IsMatch(td.Name) && (td.ClassName?.EndsWith(oldClassNameSuffix) ?? false))
                    || (newTestNameRe.IsMatch(td.Name) && (td.ClassName?.EndsWith(newClassNameSuffix) ?? false)));
        }
    }
}
