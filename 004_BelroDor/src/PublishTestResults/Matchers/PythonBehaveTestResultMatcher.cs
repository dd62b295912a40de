#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Gherkin.Ast;
using BelroDor.Gherkin;
using BelroDor.Parsing;

namespace BelroDor.PublishTestResults.Matchers;

public class PythonBehaveTestResultMatcher : GherkinTestRunnerResultMatcher
{
    public const string TestFrameworkIdentifier = "executor://behave/";

    public override string ServiceDescription { get { return "Behave (Python)"; } }

    public override bool CanProcess(TestRunnerResultMatcherArgs args)
    {
        return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifier, StringComparison.InvariantCultureIgnoreCase);
    }

    protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args)
    {
        var scenarioName = scenarioLocalTestCase.Name;
        var featureName = featureFileSourceDocument.Name;

        if (scenarioLocalTestCase.IsScenarioOutline)
        {
            // The ' --' postfix requires the separator that follows the example row's values.
            var scenarioOutlineStartsWithRegexString = CreateScenarioOutlineRegexString(scenarioName, " --");
            var outlineStartsWithRegex = GetStartsWithRegex(scenarioOutlineStartsWithRegexString);
            return
                new MatchResultSelector(
                    $"<className> ends with '{featureName}' and <testName> starts with regex '{scenarioOutlineStartsWithRegexString}'",
                    tr => MatchFeatureName(tr, featureName) && outlineStartsWithRegex.IsMatch(tr.GetTestName()));
        }

        return
            new MatchResultSelector(
                $"<className> ends with '{featureName}' and <testName> is '{scenarioName}'",
                tr => MatchFeatureName(tr, featureName) && tr.GetTestName() == scenarioName);
    }

    private Regex GetStartsWithRegex(string regexString)
    {
        return new Regex("^" + regexString);
    }

    private string CreateScenarioOutlineRegexString(string scenarioOutlineName, string postFix = null)
    {
        // 'Buy <count> items' first becomes 'Buy <> items --'. After escaping it reads 'Buy\ <>\
        // items\ --', and then 'Buy\ (.*)\ items\ --'. Placeholders are replaced with markers
        // before escaping so that the wildcard groups are not escaped.
        return Regex.Escape(Regex.Replace(scenarioOutlineName, @"<[^>]+>", "<>") + postFix).Replace("<>", "(.*)");
    }

    private static bool MatchFeatureName(LocalTestResult testResult, string featureName)
    {
        // A null class name never matches.
        return testResult.ClassName == featureName || (testResult.ClassName?.EndsWith("." + featureName) ?? false);
    }

    public override IDictionary<string, string> GetInvocationArguments(LocalTestResult testResult, ILocalTestCase localTestCase, ISourceDocument sourceDocument, TestRunnerResultMatcherArgs args)
    {
        // Arguments already found by the base class take precedence over the name-based lookup
        // below.
        var baseArgs = base.GetInvocationArguments(testResult, localTestCase, sourceDocument, args);
        if (baseArgs != null)
            return baseArgs;

        var scenarioLocalTestCase = localTestCase.AsScenarioLocalTestCase();
        if (String.IsNullOrEmpty(testResult.GetName()) || !scenarioLocalTestCase.IsScenarioOutline || scenarioLocalTestCase.ScenarioOutline.Examples == null)
        {
            return null;
        }

        // The result name holds one-based block and row numbers, such as '-- @2.3'.
        var blockAndExampleMatch =
            Regex.Match(testResult.GetName(), @"--\s+@(?<block>\d+)\.(?<ex>\d+)");
        if (!blockAndExampleMatch.Success)
        {
            return null;
        }

        // '@2.3' selects the third body row of the second Examples block. A zero number becomes
        // -1, which makes ElementAtOrDefault return null, so the method then returns null.
        var blockIndex = int.Parse(blockAndExampleMatch.Groups["block"].Value) - 1;
        var exampleIndex = int.Parse(blockAndExampleMatch.Groups["ex"].Value) - 1;

        var examples = scenarioLocalTestCase.ScenarioOutline.Examples.ElementAtOrDefault(blockIndex);
        if (examples == null)
        {
            return null;
        }

        var example = examples.TableBody.ElementAtOrDefault(exampleIndex);
        if (example == null)
        {
            return null;
        }

        return GetInvocationArgumentsFromExample(examples, example);
    }
}
