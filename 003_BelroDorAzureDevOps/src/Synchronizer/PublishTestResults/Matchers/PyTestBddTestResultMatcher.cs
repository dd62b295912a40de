/*
 * Matches results from the adapter whose type name equals a fixed executor URI. It turns the
 * scenario title into the expected test function name: "test_" plus a lowercased identifier,
 * optionally followed by an underscore and digits, such as "test_add_numbers_2". It also filters
 * by feature file when the class name names one.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
{
    public class PyTestBddTestResultMatcher : OutlineMergingMatcher, ITestRunnerResultMatcher
    {
        public const string AdapterTypeName = "executor://pytest-bdd/";

        public TestRunner TestRunner => TestRunner.PyTestBdd;

        public bool CanMatch(string adapterTypeName)
        {
            return AdapterTypeName.Equals(adapterTypeName, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The class name is checked only when it ends in ".feature"; then it must end,
        /// case-insensitively, with the file name of featureFilePath. Any other class name, or a
        /// null path, lets the definition through.
        /// </summary>
        private static bool MatchFeatureName(TestRunUnitTestDefinition testDefinition, string featureName, string featureFilePath)
        {
            if (testDefinition.ClassName.EndsWith(".feature", StringComparison.InvariantCultureIgnoreCase))
            {
                var featureFileName = Path.GetFileName(featureFilePath);
                if (featureFileName != null)
                    return testDefinition.ClassName.EndsWith(featureFileName, StringComparison.InvariantCultureIgnoreCase);
            }
            return true;
        }

        protected override MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            string scenarioPythonNameRe = GetScenarioPythonNameRe(scenarioName);
            return new MatchResultSelector($"feature: {featureName}, scenario: {scenarioName}, name: {scenarioPythonNameRe}", td => MatchFeatureName(td, featureName, featureFilePath) && Regex.IsMatch(td.Name, "^" + scenarioPythonNameRe + "$"));
        }

        protected override MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace)
        {
            // Outline examples append a bracketed parameter list, so the pattern ends with a
            // literal "[" and is matched only as a prefix, e.g. "test_add_numbers[1-2]".
            string scenarioPythonNameRe = GetScenarioPythonNameRe(scenarioName) + Regex.Escape("[");
            return new MatchResultSelector($"feature: {featureName}, scenario outline: {scenarioName}", td => MatchFeatureName(td, featureName, featureFilePath) && Regex.IsMatch(td.Name, "^" + scenarioPythonNameRe));
        }

        private string GetScenarioPythonNameRe(string scenarioName)
        {
            return Regex.Escape("test_" + MakePythonName(scenarioName)) + @"(_\d+)?";
        }

        private string MakePythonName(string scenarioName)
        {
            // Trace for "2 Add numbers!": spaces become underscores ("2_Add_numbers!"), non-word
            // characters are removed ("2_Add_numbers"), leading digits with their underscores are
            // stripped ("Add_numbers"), and the result is lowercased ("add_numbers").
            return Regex.Replace(Regex.Replace(scenarioName.Replace(" ", "_"), @"\W", ""), @"^\d+_*", "").ToLowerInvariant();
        }
    }
}
