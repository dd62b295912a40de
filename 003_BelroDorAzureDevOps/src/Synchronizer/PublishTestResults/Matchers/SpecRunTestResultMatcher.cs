/*
 * Matches results from adapters whose type name contains "specrun" by parsing the reported test
 * name. The name is the scenario name, followed for outlines by ", <arguments>", then optionally "
 * in <feature>" and a "(target:...)" part. When the feature appears in the name that is enough;
 * otherwise the class name must identify the feature.
 */
using System;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
{
    public class SpecRunTestResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public TestRunner TestRunner => TestRunner.SpecRun;

        public bool CanMatch(string adapterTypeName)
        {
            return adapterTypeName.IndexOf("specrun", StringComparison.InvariantCultureIgnoreCase) >= 0;
        } 

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            // For scenario "Add" and feature "Calc", "Add in Calc (target: Debug)" matches with
            // fullName found. Plain "Add" matches only if IsFeatureInClassName accepts the class.
            Regex testNameRe = new Regex("^" + Regex.Escape(scenarioName) + "(?<fullName> in " + Regex.Escape(featureName) + @"( \(target:.+\))?)?$");
            return new MatchResultSelector($"testNameRe: {testNameRe}", GetSelectorLambda(featureName, testNameRe));
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            // Outline examples add ", <arguments>" after the scenario name. The lazy ".+?" stops
            // before the " in <feature>" text, so the fullName group matches when it is present.
            Regex testNameRe = new Regex("^" + Regex.Escape(scenarioName) + @", .+?(?<fullName> in " + Regex.Escape(featureName) + @"( \(target:.*\))?)?$");
            return new MatchResultSelector($"outlineTestNameRe: {testNameRe}", GetSelectorLambda(featureName, testNameRe));
        }

        private Func<TestRunUnitTestDefinition, bool> GetSelectorLambda(string featureName, Regex testNameRe)
        {
            return td =>
            {
                var m = testNameRe.Match(td.Name);
                return m.Success && (m.Groups["fullName"].Success || IsFeatureInClassName(featureName, td.ClassName));
            };
        }

        private bool IsFeatureInClassName(string featureName, string testClassName)
        {
            // Anything from ".#()::" onward is cut off, so the check runs only on the part of the
            // class name before it.
            int delegateNameStart = testClassName.IndexOf(".#()::", StringComparison.InvariantCulture);
            if (delegateNameStart >= 0)
            {
                testClassName = testClassName.Substring(0, delegateNameStart);
            }

            // The feature name is rewritten before the suffix check: dots become underscores, and
            // parentheses and angle brackets become square brackets. So feature "Calc (v1.2)" must
            // appear as ".Calc [v1_2]".
            var featureClassSuffix = featureName.Replace('.', '_').Replace('(', '[').Replace(')', ']').Replace('<', '[').Replace('>', ']');
            return testClassName.EndsWith("." + featureClassSuffix);
        }

        protected override TestRunUnitTestResult ToInnerResult(TestRunUnitTestResult innerResult, TestRunUnitTestDefinition testDefinition)
        {
            var result =  base.ToInnerResult(innerResult, testDefinition);
            // A trailing "(target:...)" in the definition name is appended to the result name on a
            // clone, leaving the shared object untouched. This keeps results of the same scenario
            // from different targets distinguishable after merging.
            var m = Regex.Match(testDefinition.Name, @"\(target:.+\)$");
            if (m.Success)
            {
                result = result.Clone();
                result.Name += " " + m.Value;
                return result;
            }
            return result;
        }
    }
}
