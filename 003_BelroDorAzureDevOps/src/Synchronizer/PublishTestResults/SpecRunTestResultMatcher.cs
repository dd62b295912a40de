/*
 * Builds selectors for SpecRun results, whose test names carry the scenario name and may add ' in
 * <feature>' and a ' (target: ...)' part. When the feature appears in the name, the match is
 * accepted directly. Otherwise the test class name must end with the feature name in class-name
 * form. Each merged inner result is renamed with its target, so results from several targets stay
 * distinguishable.
 */
using System;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class SpecRunTestResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public TestRunner TestRunner => TestRunner.SpecRun;

        public bool CanMatch(string adapterTypeName)
        {
            return adapterTypeName.IndexOf("specrun", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace)
        {
            // Both names are escaped and the fullName group is optional. So for scenario 'Add
            // numbers' of feature 'Calculator', both 'Add numbers' and 'Add numbers in Calculator
            // (target: Firefox)' match.
            var testNameRe = new Regex("^" + Regex.Escape(scenarioName) + @"(?<fullName> in " + Regex.Escape(featureName) + @"( \(target:.+\))?)?$");

            return new MatchResultSelector($"testNameRe: {testNameRe}",
                GetSelectorLambda(featureName, testNameRe));
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace)
        {
            //SpecRun summarizes individual example results in the outline name. 
            //Example: exampleName, 1_passed_2_failed, Feature (target: .NET 4.5 Integration)
            var outlineTestNameRe = new Regex("^" + Regex.Escape(scenarioName) + @", .+?(?<fullName> in " + Regex.Escape(featureName) + @"( \(target:.*\))?)?$");

            return new MatchResultSelector($"outlineTestNameRe: {outlineTestNameRe}",
                GetSelectorLambda(featureName, outlineTestNameRe));
        }

        private Func<TestRunUnitTestDefinition, bool> GetSelectorLambda(string featureName, Regex testNameRe)
        {
            return td =>
            {
                var testNameMatch = testNameRe.Match(td.Name);
                // A match on the name alone, where fullName captured nothing, falls back to the
                // class-name check.
                return testNameMatch.Success && (testNameMatch.Groups["fullName"].Success || IsFeatureInClassName(featureName, td.ClassName));
            };
        }

        private bool IsFeatureInClassName(string featureName, string testClassName)
        {
            //if the runner did not set the full name, check if the test class name has the feature name as namespace
            var idx = testClassName.IndexOf(".#()::", StringComparison.InvariantCulture);
            // Everything from the '.#()::' marker onward is dropped before the suffix comparison.
            if (idx >= 0)
                testClassName = testClassName.Substring(0, idx);

            // Dots become underscores and round or angle brackets become square ones, so feature
            // 'Calc (v2)' must end the class name as '.Calc [v2]'.
            var className = featureName.Replace('.', '_').Replace('(', '[').Replace(')', ']').Replace('<', '[').Replace('>', ']');
            return testClassName.EndsWith("." + className);
        }

        protected override TestRunUnitTestResult ToInnerResult(TestRunUnitTestResult innerResult, TestRunUnitTestDefinition testDefinition)
        {
            var targetMatch = Regex.Match(testDefinition.Name, @"\(target:.+\)$");
            if (targetMatch.Success)
            {
                //indicate run target in inner result name (e.g. seleneserenity.feature (target: Firefox))
                innerResult = innerResult.Clone();
                // Only the clone gets the target suffix, which leaves the result held by the test
                // definition itself unchanged.
                innerResult.Name = innerResult.Name + " " + targetMatch.Value;
                return innerResult;
            }

            return base.ToInnerResult(innerResult, testDefinition);
        }
    }
}
