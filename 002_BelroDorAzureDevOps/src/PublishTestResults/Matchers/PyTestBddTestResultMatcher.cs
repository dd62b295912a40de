/*
 * Maps Gherkin scenarios to pytest-bdd results by turning each scenario name into a Python-style
 * test function name and matching result names against a regex built from it.
 * GetScenarioResultSelector combines that name regex with a check on the result's class name,
 * which is applied only when the class name is a feature file path. It returns both as a
 * MatchResultSelector along with a readable description.
 */
using System;
using System.Text.RegularExpressions;
using BelroDor.AzureDevOps.Gherkin;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    /// <remarks>
    /// Scenario outline examples: scenario[example1]
    /// Examples of not explicit scenario names like "test_the_other_scenario(i_write_a_step)" or "test_the_other_scenario(i_write_a_step)_1" is not supported
    /// </remarks>
    public class PyTestBddTestResultMatcher : GherkinTestRunnerResultMatcher
    {
        /// <summary>
        /// Hides the base class constant of the same name; CanProcess compares against it ignoring
        /// case.
        /// </summary>
        public new const string TestFrameworkIdentifier = "executor://pytest-bdd/";

        public override string ServiceDescription => "PyTest-BDD (Python)";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifier, StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            string scenarioName = scenarioLocalTestCase.Name;
            string featureFileName = System.IO.Path.GetFileName(featureFileLocalTestCaseContainer.SourceFile.ProjectRelativePath);
            // Outline results must carry a bracketed example id, as in test_eat_cukes[example1],
            // while plain scenarios may have one or not; both patterns are anchored at start and
            // end.
            string scenarioPythonNameRe = scenarioLocalTestCase.IsScenarioOutline
                ? "^" + GetScenarioPythonNameRe(scenarioName) + @"\[.*\]$"
                : "^" + GetScenarioPythonNameRe(scenarioName) + @"(\[.*\])?$";

            return new MatchResultSelector(
                $"<name> matches '{scenarioPythonNameRe}' and if <className> is a feature file path, it ends with '{featureFileName}'",
                td => MatchFeatureName(td, featureFileName) && Regex.IsMatch(td.Name, scenarioPythonNameRe)
            );
        }

        private static bool MatchFeatureName(TestRunTestDefinition testDefinition, string featureFileName)
        {
            // A result is accepted when its class name is not a .feature path at all, when no file
            // name is known, or when that path ends with this feature's file name.
            return !testDefinition.ClassName.EndsWith(".feature", StringComparison.InvariantCultureIgnoreCase)
                || featureFileName == null
                || testDefinition.ClassName.EndsWith(featureFileName, StringComparison.InvariantCultureIgnoreCase);
        }

        private string GetScenarioPythonNameRe(string scenarioName)
        {
            // The escaped name may be followed by a numeric suffix such as _2.
            return Regex.Escape("test_" + MakePythonName(scenarioName)) + @"(_\d+)?";
        }

        private string MakePythonName(string scenarioName)
        {
            // Example: "1 Add two numbers!" becomes "1_Add_two_numbers!", then
            // "1_Add_two_numbers", then "Add_two_numbers" once leading digits and underscores are
            // stripped, and finally "add_two_numbers".
            return Regex.Replace(Regex.Replace(scenarioName.Replace(" ", "_"), @"\W", ""), @"^\d+_*", "").ToLowerInvariant();
        }
    }
}
