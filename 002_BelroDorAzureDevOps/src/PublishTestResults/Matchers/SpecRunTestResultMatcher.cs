/*
 * Maps Gherkin scenarios to SpecFlow+ Runner results for any run whose framework identifier
 * contains "specrun", ignoring case. A result matches when its name starts with the scenario name
 * and either ends with " in <feature>" or has a class name that ends with the feature name
 * converted to class-name form.
 */
using System;
using System.Text.RegularExpressions;
using BelroDor.AzureDevOps.Gherkin;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class SpecRunTestResultMatcher : GherkinTestRunnerResultMatcher
    {
        public override string ServiceDescription => "SpecFlow+ Runner (SpecRun)";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.IndexOf("specrun", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }
        
        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            string scenarioName = scenarioLocalTestCase.Name;
            string featureName = featureFileLocalTestCaseContainer.Name;
            // Outline results need ", " and some example text after the scenario name. The
            // optional fullName group captures a trailing " in <feature>", optionally with a "
            // (target:...)" suffix; when it matches, the class name is not checked.
            Regex testNameRe = scenarioLocalTestCase.IsScenarioOutline
                ? new Regex("^" + Regex.Escape(scenarioName) + @", .+?(?<fullName> in " + Regex.Escape(featureName) + @"( \(target:.*\))?)?$")
                : new Regex("^" + Regex.Escape(scenarioName) + @"(?<fullName> in " + Regex.Escape(featureName) + @"( \(target:.+\))?)?$");

            return new MatchResultSelector(
                $"<name> matches '{testNameRe}' and <fullName> matches or <className> generated from '{featureName}'",
                GetSelectorLambda(featureName, testNameRe)
            );
        }

        private Func<TestRunTestDefinition, bool> GetSelectorLambda(string featureName, Regex testNameRe)
        {
            return td =>
            {
                Match matchTestNameRe = testNameRe.Match(td.Name);
                return matchTestNameRe.Success && (matchTestNameRe.Groups["fullName"].Success || IsFeatureInClassName(featureName, td.ClassName));
            };
        }

        private bool IsFeatureInClassName(string featureName, string testClassName)
        {
            // Everything from ".#()::" onward is cut off before the end of the class name is
            // compared.
            int clearPos = testClassName.IndexOf(".#()::", StringComparison.InvariantCulture);
            if (clearPos >= 0)
                testClassName = testClassName.Substring(0, clearPos);

            // Example: feature "Calc (v2).x" becomes "Calc [v2]_x", so a class name ending in
            // ".Calc [v2]_x" matches.
            var classFeatureName = featureName
                .Replace('.', '_')
                .Replace('(', '[')
                .Replace(')', ']')
                .Replace('<', '[')
                .Replace('>', ']');

            return testClassName.EndsWith("." + classFeatureName);
        }
    }
}
