/*
 * Matches a Gherkin scenario to Cucumber.js JUnit XML results by name only. It builds one key from
 * the feature and scenario names, with spaces turned into hyphens and letters lowercased, joined
 * by a semicolon. A test definition matches only when its name equals that key exactly. Class
 * names are not compared.
 */
using System;
using BelroDor.AzureDevOps.Gherkin;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class CucumberJsJUnitXmlResultMatcher : GherkinTestRunnerResultMatcher
    {
        public override string ServiceDescription => "Cucumber.js";
        public const string TestFrameworkIdentifier = "executor://cucumber/js/junit-xml";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifier, StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            var scenarioName = Escape(scenarioLocalTestCase.Name);
            var featureName = Escape(featureFileLocalTestCaseContainer.Name);
            // Example: feature "My Feature" with scenario "Add Two" gives "my-feature;add-two".
            var escapedName = featureName + ";" + scenarioName;
            return new MatchResultSelector("<name> is '" + escapedName + "'", td => td.Name == escapedName);
        }

        private string Escape(string name)
        {
            // Only spaces are replaced, so other punctuation and tabs stay in the key.
            return name.Replace(" ", "-").ToLowerInvariant();
        }
    }
}
