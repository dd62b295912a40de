#nullable disable
using System;
using System.Text.RegularExpressions;
using BelroDor.Gherkin;
using BelroDor.Projects;

namespace BelroDor.PublishTestResults.Matchers;

public class PyTestBddTestResultMatcher : GherkinTestRunnerResultMatcher
{
    public const string TestFrameworkIdentifier = "executor://pytest-bdd/";

    public override string ServiceDescription { get { return "PyTest-BDD (Python)"; } }

    public override bool CanProcess(TestRunnerResultMatcherArgs args)
    {
        return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifier, StringComparison.InvariantCultureIgnoreCase);
    }

    protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args)
    {
        var scenarioName = scenarioLocalTestCase.Name;
        var featureFileName = featureFileSourceDocument.SourceReference.GetFileName();

        // Scenario outlines must carry a bracketed parameter suffix such as 'test_add[1-2]'. For
        // plain scenarios the suffix is optional.
        var scenarioPythonNameRe = scenarioLocalTestCase.IsScenarioOutline ?
            "^" + GetScenarioPythonNameRe(scenarioName) + @"\[.*\]$" :
            "^" + GetScenarioPythonNameRe(scenarioName) + @"(\[.*\])?$";

        return
            new MatchResultSelector(
                $"<testName> matches '{scenarioPythonNameRe}' and if <className> is a feature file path, it ends with '{featureFileName}'",
                tr => MatchFeatureName(tr, featureFileName) && Regex.IsMatch(tr.GetTestName(), scenarioPythonNameRe));
    }

    private static bool MatchFeatureName(LocalTestResult testResult, string featureFileName)
    {
        // The feature check is enforced only when the class name ends with '.feature' and a file
        // name is known. Otherwise only the test name decides.
        if (testResult.ClassName == null ||
            !testResult.ClassName.EndsWith(".feature", StringComparison.InvariantCultureIgnoreCase) ||
            featureFileName == null)
            return true;
        return testResult.ClassName.EndsWith(featureFileName, StringComparison.InvariantCultureIgnoreCase);
    }

    private string GetScenarioPythonNameRe(string scenarioName)
    {
        // The escaped name may be followed by a numeric suffix such as '_2'.
        return Regex.Escape("test_" + MakePythonName(scenarioName)) + @"(_\d+)?";
    }

    private string MakePythonName(string scenarioName)
    {
        // For 'Add 2 numbers!', spaces become '_', giving 'Add_2_numbers!'. Non-word characters
        // are then dropped, giving 'Add_2_numbers', and the result is lowercased to
        // 'add_2_numbers'. Leading digits and underscores are removed, so '1st case' becomes
        // 'st_case'.
        return Regex.Replace(Regex.Replace(scenarioName.Replace(" ", "_"), @"\W", ""), @"^\d+_*", "").ToLowerInvariant();
    }
}
