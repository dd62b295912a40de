/*
 * Shared matching for the Cucumber JSON result formats, where each subclass supplies only its
 * framework identifier and description. CanProcess compares that identifier case-insensitively. A
 * result must have a class name equal to the feature name. When an expanded scenario regex exists,
 * its name must fully match that regex; otherwise it must equal the scenario name exactly.
 */
using System;
using System.Text.RegularExpressions;
using BelroDor.AzureDevOps.Gherkin;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public abstract class CucumberJsonBaseResultMatcher : GherkinTestRunnerResultMatcher
    {
        protected abstract string TestFrameworkIdentifierInternal { get; }

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifierInternal, StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            var scenarioName = scenarioLocalTestCase.Name;
            var featureName = featureFileLocalTestCaseContainer.Name;

            // This path is chosen whenever an expanded pattern is returned, whether or not the
            // scenario is an outline. If the pattern is null, the code falls through to exact
            // comparison.
            var scenarioNameRe = GetExpandedScenarioNameRe(scenarioLocalTestCase);
            if (scenarioNameRe != null)
            {
                // The pattern is anchored at both ends with no numeric suffix allowed, so "Add
                // numbers 2" does not match a pattern built for "Add numbers".
                scenarioNameRe = "^" + scenarioNameRe + "$";
                return new MatchResultSelector("<className> is '" + featureName + "' and <name> matches /" + scenarioNameRe + "/'",
                    td => td.ClassName == featureName && Regex.IsMatch(td.Name, scenarioNameRe));
            }

            // The exact comparison is ordinal and case-sensitive on both the class name and the
            // name.
            return new MatchResultSelector("<className> is '" + featureName + "' and <name> is '" + scenarioName + "'",
                td => td.ClassName == featureName && td.Name == scenarioName);
        }
    }
}
