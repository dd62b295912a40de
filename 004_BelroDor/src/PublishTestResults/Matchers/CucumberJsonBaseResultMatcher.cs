/*
 * Shared matching for JSON-report formats, where subclasses supply only their framework
 * identifier. The class name must equal the feature name. If the scenario name expands to a
 * parameter regex, the test name must fully match that regex; otherwise it must equal the scenario
 * name exactly.
 */
using System.Text.RegularExpressions;
using BelroDor.Gherkin;

namespace BelroDor.PublishTestResults.Matchers
{
    public abstract class CucumberJsonBaseResultMatcher : GherkinTestRunnerResultMatcher
    {
        /// <summary>
        /// CanProcess compares this value with the run's identifier by whole-string,
        /// case-insensitive equality.
        /// </summary>
        protected abstract string TestFrameworkIdentifierInternal { get; }

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifierInternal, System.StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args)
        {
            var scenarioName = scenarioLocalTestCase.Name;
            var featureName = featureFileSourceDocument.Name;

            var scenarioNameRe = GetExpandedScenarioNameRe(scenarioLocalTestCase);
            if (scenarioNameRe != null)
            {
                // Both ends are anchored with no optional numeric suffix, unlike the Cucumber Java
                // matcher, so the whole test name must fit the expanded scenario name.
                scenarioNameRe = "^" + scenarioNameRe + "$";
                return new MatchResultSelector($"<className> is '{featureName}' and <testName> matches /{scenarioNameRe}/'",
                    tr => tr.ClassName == featureName && Regex.IsMatch(tr.GetTestName(),scenarioNameRe));
            }

            return new MatchResultSelector($"<className> is '{featureName}' and <testName> is '{scenarioName}'",
                tr => tr.ClassName == featureName && tr.GetTestName() == scenarioName);
        }
    }
}
