/*
 * Matches SpecRun test results to Gherkin scenarios. A result is accepted when its name is the
 * scenario name, optionally followed by the feature name. The feature must be confirmed either in
 * that name or in the test class name.
 */
using BelroDor.Gherkin;
using System;
using System.Text.RegularExpressions;

namespace BelroDor.PublishTestResults.Matchers
{
    // the SpecRun format conventions regarding background steps and test names are the same as the Gherkin format
    public class SpecRunTestResultMatcher : GherkinTestRunnerResultMatcher
    {
        public override string ServiceDescription => "SpecFlow+ Runner (SpecRun)";
        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            // Any runner identifier that contains "specrun", in any letter case, is handled by
            // this matcher.
            return args.TestFrameworkIdentifier.IndexOf("specrun", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args)
        {
            // Example with scenario "Add" and feature "Calc": a plain scenario matches "Add", "Add
            // in Calc" or "Add in Calc (target: X)". An outline needs an example suffix, such as
            // "Add, 1 in Calc".
            string scenarioName = scenarioLocalTestCase.Name;
            string featureName = featureFileSourceDocument.Name;

            // name only can contain the scenario name OR the featureName is appended
            Regex testNameRe = scenarioLocalTestCase.IsScenarioOutline
                ? new Regex("^" + Regex.Escape(scenarioName) + ", .+?(?<fullName> in " + Regex.Escape(featureName) + "( \\(target:.*\\))?)?$")
                : new Regex("^" + Regex.Escape(scenarioName) + "(?<fullName> in " + Regex.Escape(featureName) + "( \\(target:.+\\))?)?$");

            return new MatchResultSelector($"<name> matches '{testNameRe}' and <fullName> matches or <className> generated from '{featureName}'",
                GetSelectorLambda(featureName, testNameRe));
        }

        private Func<LocalTestResult, bool> GetSelectorLambda(string featureName, Regex testNameRe)
        {
            return td =>
            {
                var m = testNameRe.Match(td.Name);
                // When the name lacks the " in <feature>" part, the class name must identify the
                // feature instead.
                return m.Success && (m.Groups["fullName"].Success || IsFeatureInClassName(featureName, td.ClassName!));
            };
        }

        private bool IsFeatureInClassName(string featureName, string testClassName)
        {
            // Everything from ".#()::" onward is cut off before the feature check.
            int autoGenPartIndex = testClassName.IndexOf(".#()::", StringComparison.InvariantCulture);
            if (autoGenPartIndex >= 0)
                testClassName = testClassName.Substring(0, autoGenPartIndex);

            // Example: feature "Calc (v1.0)" becomes "Calc [v1_0]", so class "Specs.Calc [v1_0]"
            // matches because it ends with "." plus that name.
            var normalizedFeatureName = featureName.Replace('.', '_').Replace('(', '[').Replace(')', ']').Replace('<', '[').Replace('>', ']');
            return testClassName.EndsWith("." + normalizedFeatureName);
        }
    }
}
