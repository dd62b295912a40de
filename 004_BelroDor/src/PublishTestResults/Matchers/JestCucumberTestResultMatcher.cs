/*
 * Matches jest-cucumber results by test name alone. The test name must equal "feature;scenario"
 * with both names lowercased and spaces kept; the class name is not consulted.
 */
using BelroDor.Gherkin;
using BelroDor.Parsing;

namespace BelroDor.PublishTestResults.Matchers
{
    public class JestCucumberTestResultMatcher : GherkinTestRunnerResultMatcher
    {
        public const string TestFrameworkIdentifier = "executor://jest/jest-cucumber";

        public override string ServiceDescription => "Jest (jest-cucumber)";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifier, System.StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args)
        {
            var scenarioName = Escape(scenarioLocalTestCase.Name);
            var featureName = Escape(featureFileSourceDocument.Name);
            var escapedName = $"{featureName};{scenarioName}";
            return new MatchResultSelector($"<testName> is '{escapedName}'",
                 tr => tr.GetTestName() == escapedName);
        }

        private string Escape(string name)
        {
            // Unlike the Cucumber.js matcher, spaces are not replaced. For example, feature "Login
            // Page" and scenario "Bad Password" give "login page;bad password".
            return name.ToLowerInvariant();
        }
    }
}
