/*
 * Matches Cucumber Messages results by requiring the test name to equal the scenario name and the
 * class name to equal the feature name. The feature name is read from the parsed Gherkin document.
 */
namespace BelroDor.PublishTestResults.Matchers
{
    using System;
    using BelroDor.Gherkin;

    public class CucumberMessagesTestResultMatcher : GherkinTestRunnerResultMatcher
    {
        public const string TestFrameworkIdentifier = "executor://cucumber-messages";

        public override string ServiceDescription => "Cucumber Messages";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            // A prefix test, so any identifier that begins with this value is accepted,
            // case-insensitively, unlike the exact comparison in the other matchers.
            return args.TestFrameworkIdentifier.StartsWith(TestFrameworkIdentifier, StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args)
        {
            // The feature name comes from the Gherkin AST's Feature node rather than from the
            // source document's Name property.
            var featureName = featureFileSourceDocument.GherkinDocument.Feature.Name;
            return new MatchResultSelector($"<testName> is '{scenarioLocalTestCase.Name}' and <className> is '{featureName}'",
                tr => tr.GetTestName() == scenarioLocalTestCase.Name && tr.ClassName == featureName);
        }
    }
}
