/*
 * Maps Gherkin scenarios to Behave results, requiring the result's class name to equal the feature
 * name or end with it after a dot. Plain scenarios must match the result name exactly. Outlines
 * are matched by a prefix regex in which each <placeholder> accepts any text and the name is
 * followed by " --".
 */
using System;
using System.Text.RegularExpressions;
using BelroDor.AzureDevOps.Gherkin;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class PythonBehaveTestResultMatcher : GherkinTestRunnerResultMatcher
    {
        public new const string TestFrameworkIdentifier = "executor://behave/";

        public override string ServiceDescription => "Behave (Python)";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifier, StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            string scenarioName = scenarioLocalTestCase.Name;
            string featureName = featureFileLocalTestCaseContainer.Name;

            // Outline results carry the substituted example values in their names, so an exact
            // name comparison cannot match them.
            if (scenarioLocalTestCase.IsScenarioOutline)
            {
                var outlineScenarioRegexString = CreateScenarioOutlineRegexString(scenarioName, " --");
                Regex outlineStartsWithRegex = GetStartsWithRegex(outlineScenarioRegexString);
                return new MatchResultSelector(
                    $"<className> ends with '{featureName}' and <name> starts with regex '{outlineScenarioRegexString}'",
                    td => MatchFeatureName(td, featureName) && outlineStartsWithRegex.IsMatch(td.Name)
                );
            }

            return new MatchResultSelector(
                $"<className> ends with '{featureName}' and <name> is '{scenarioName}'",
                td => MatchFeatureName(td, featureName) && td.Name == scenarioName
            );
        }

        private Regex GetStartsWithRegex(string regexString)
        {
            // Only the start is anchored, so any text after the matched prefix is allowed.
            return new Regex($"^{regexString}");
        }

        private string CreateScenarioOutlineRegexString(string scenarioOutlineName, string postFix = null)
        {
            // Placeholders are collapsed to "<>" before escaping; Regex.Escape leaves angle
            // brackets alone, so the marker survives and can then become a capture group. Example:
            // "Eat <count> cukes" becomes "Eat <> cukes --" and, once escaped, matches names such
            // as "Eat 5 cukes -- ...".
            var scenarioOutlineRe = Regex.Escape(Regex.Replace(scenarioOutlineName, "<[^>]+>", "<>") + postFix);
            scenarioOutlineRe = scenarioOutlineRe.Replace("<>", @"(.*)");
            return scenarioOutlineRe;
        }

        private static bool MatchFeatureName(TestRunTestDefinition testDefinition, string featureName)
        {
            // The dot prefix keeps a feature named "Login" from matching a class name that ends in
            // "AdminLogin".
            return testDefinition.ClassName == featureName || testDefinition.ClassName.EndsWith("." + featureName);
        }
    }
}
