using System;
using BelroDor.AzureDevOps.Gherkin;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class HiptestTestResultMatcher : GherkinTestRunnerResultMatcher, IEnterpriseTestRunnerResultMatcher
    {
        public const string TestFrameworkIdentifier = "executor://hiptest/";
        public override string ServiceDescription => "SmartBear CucumberStudio (Hiptest)";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifier,
                StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase,
            FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            var scenarioName = scenarioLocalTestCase.Name;
            var featureName = featureFileLocalTestCaseContainer.Name;

            // The text describes the condition in readable form. For example, feature "Login" and
            // scenario "Valid user" give "<className> is 'Login' and <name> is 'Valid user'".
            return new MatchResultSelector($"<className> is '{featureName}' and <name> is '{scenarioName}'",
                td => td.ClassName == featureName && td.Name == scenarioName);
        }
    }
}
