/*
 * Matches Cucumber.js JUnit XML results by test name alone. The test name must equal
 * "feature;scenario", where both names are lowercased and have their spaces turned into hyphens;
 * the class name is not consulted.
 */
using BelroDor.Gherkin;

namespace BelroDor.PublishTestResults.Matchers
{
    public class CucumberJsJUnitXmlResultMatcher : GherkinTestRunnerResultMatcher
    {
        public const string TestFrameworkIdentifier = "executor://cucumber/js/junit-xml";

        public override string ServiceDescription => "Cucumber.js";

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
            // Only spaces are replaced, so tabs and punctuation stay as they are. For example,
            // "Login Page" becomes "login-page", and with scenario "Bad Password" the expected
            // name is "login-page;bad-password".
            return name.Replace(" ", "-").ToLowerInvariant();
        }
    }
}
