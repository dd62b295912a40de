/*
 * Matches a Gherkin scenario to jest-cucumber results by name only. The lowercased feature name
 * and the lowercased scenario name are joined by a semicolon, and a definition's name must equal
 * that key exactly. Spaces are kept, unlike the Cucumber.js JUnit variant. Class names are
 * ignored, and outlines get no special pattern.
 */
using System;
using BelroDor.AzureDevOps.Gherkin;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class JestCucumberTestResultMatcher : GherkinTestRunnerResultMatcher
    {
        public override string ServiceDescription => "Jest (jest-cucumber)";
        public const string TestFrameworkIdentifier = "executor://jest/jest-cucumber";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifier, StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            var scenarioName = Escape(scenarioLocalTestCase.Name);
            var featureName = Escape(featureFileLocalTestCaseContainer.Name);
            // Example: feature "My Feature" with scenario "Add Two" gives "my feature;add two".
            var escapedName = featureName + ";" + scenarioName;
            return new MatchResultSelector("<name> is '" + escapedName + "'", td => td.Name == escapedName);
        }

        private string Escape(string name)
        {
            return name.ToLowerInvariant();
        }
    }
}
