/*
 * Matches Cucumber Java results by requiring the class name to equal the feature name and
 * comparing the test name with the scenario name. For scenario outlines, the test name is matched
 * against a regex in which known parameter placeholders become wildcards and an optional
 * space-and-number suffix is allowed.
 */
using System.Text.RegularExpressions;
using BelroDor.Gherkin;
using BelroDor.Parsing;

namespace BelroDor.PublishTestResults.Matchers
{
    public class CucumberJavaTestResultMatcher : GherkinTestRunnerResultMatcher
    {
        public const string TestFrameworkIdentifier = "executor://cucumber/java";

        public override string ServiceDescription => "Cucumber Java";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifier, System.StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args)
        {
            var scenarioName = scenarioLocalTestCase.Name;
            var featureName = featureFileSourceDocument.Name;
            if (scenarioLocalTestCase.IsScenarioOutline)
            {
                // If the name has no placeholder for a real parameter, the escaped literal name is
                // used instead.
                var scenarioNameRe = GetExpandedScenarioNameRe(scenarioLocalTestCase) ?? Regex.Escape(scenarioName);
                // For a scenario name "Buy P items" where P is a parameter placeholder, the result
                // is "^Buy\ .*?\ items( \d+)?$", which accepts "Buy 3 items" and "Buy 3 items 2".
                scenarioNameRe = "^" + scenarioNameRe + "( \\d+)?$";
                return new MatchResultSelector($"<className> is '{featureName}' and <testName> matches /{scenarioNameRe}/'",
                    tr => tr.ClassName == featureName && Regex.IsMatch(tr.GetTestName(), scenarioNameRe));
            }

            return new MatchResultSelector($"<className> is '{featureName}' and <testName> is '{scenarioName}'",
                tr => tr.ClassName == featureName && tr.GetTestName() == scenarioName);
        }
    }
}
