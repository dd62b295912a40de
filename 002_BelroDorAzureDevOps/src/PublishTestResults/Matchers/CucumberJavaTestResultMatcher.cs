/*
 * Matches a Gherkin scenario to results from the Cucumber Java executor. A result's class name
 * must equal the feature name. Its name must equal the scenario name, or, for scenario outlines,
 * match an anchored regular expression. The expression allows an optional numeric suffix that
 * separates example rows. The returned selector pairs a readable description with the predicate
 * used to test each definition.
 */
using System;
using System.Text.RegularExpressions;
using BelroDor.AzureDevOps.Gherkin;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class CucumberJavaTestResultMatcher : GherkinTestRunnerResultMatcher
    {
        public override string ServiceDescription => "Cucumber Java";
        public const string TestFrameworkIdentifier = "executor://cucumber/java";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            // The comparison is case-insensitive and culture-invariant. A null identifier in args
            // throws on the Equals call.
            return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifier, StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            var scenarioName = scenarioLocalTestCase.Name;
            var featureName = featureFileLocalTestCaseContainer.Name;

            if (scenarioLocalTestCase.IsScenarioOutline)
            {
                // If no expanded pattern is available, the literal outline name is escaped, so
                // regex characters in it match only themselves.
                var scenarioNameRe = GetExpandedScenarioNameRe(scenarioLocalTestCase) ?? Regex.Escape(scenarioName);
                // Example: "Add numbers" becomes ^Add numbers( \d+)?$, which accepts "Add numbers"
                // and "Add numbers 2" but not "Add numbers x".
                scenarioNameRe = "^" + scenarioNameRe + "( \\d+)?$";
                return new MatchResultSelector("<className> is '" + featureName + "' and <name> matches /" + scenarioNameRe + "/'",
                    td => td.ClassName == featureName && Regex.IsMatch(td.Name, scenarioNameRe));
            }

            // For plain scenarios, both names must be equal by ordinal comparison, including case.
            return new MatchResultSelector("<className> is '" + featureName + "' and <name> is '" + scenarioName + "'",
                td => td.ClassName == featureName && td.Name == scenarioName);
        }
    }
}
