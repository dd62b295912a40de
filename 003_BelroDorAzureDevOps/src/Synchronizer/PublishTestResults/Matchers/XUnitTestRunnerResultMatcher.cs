/*
 * Recognises xUnit adapter names and builds the selectors that find a scenario's test definitions
 * by class-name suffix and test name, for the outline-merging base to use.
 */
using System.Text.RegularExpressions;
using TechTalk.SpecFlow.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
{
    public class XUnitTestRunnerResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public TestRunner TestRunner => TestRunner.XUnit;

        public bool CanMatch(string adapterTypeName)
        {
            // Any adapter name containing 'xunit', in any case, is accepted.
            return adapterTypeName.IndexOf("xunit", System.StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            // The class name must end with a dot, the identifier form of the feature name and
            // 'Feature': if ToIdentifier gives 'Login', the suffix is '.LoginFeature'.
            var classNameSuffix = $".{featureName.ToIdentifier()}Feature";
            return new MatchResultSelector($"classNameSuffix: {classNameSuffix}, methodName: {scenarioName}", td => td.Name == scenarioName && td.ClassName?.EndsWith(classNameSuffix) == true);
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            var classNameSuffix = $".{featureName.ToIdentifier()}Feature";
            // Outline examples match the escaped scenario name followed directly by arguments in
            // parentheses: 'Add(a: 1)' matches, while 'Add' and 'Add (a: 1)' do not.
            var testNameRe = new Regex($"^{Regex.Escape(scenarioName)}\\(.+\\)$");
            return new MatchResultSelector($"classNameSuffix: {classNameSuffix}, testNameRe: {testNameRe}", td => testNameRe.IsMatch(td.Name) && td.ClassName?.EndsWith(classNameSuffix) == true);
        }
    }
}
