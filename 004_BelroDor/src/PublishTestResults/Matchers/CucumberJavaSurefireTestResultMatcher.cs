/*
 * Matches Cucumber JVM results reported through Maven Surefire to local Gherkin scenarios, and
 * recovers the example values of scenario outline runs. GetScenarioResultSelector builds a
 * predicate over class name and test name. Outlines are matched by prefix on both names, plain
 * scenarios by exact equality. GetInvocationArguments first tries the base lookup by scenario
 * line. If that finds nothing, it reads the examples name from the class name and the example
 * number from the test name, then picks the matching Examples block and row.
 */
using Gherkin.Ast;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.Gherkin;
using BelroDor.Parsing;

namespace BelroDor.PublishTestResults.Matchers
{
    // see: https://github.com/cucumber/cucumber-jvm/blob/main/formatter/src/main/java/io/cucumber/formatter/JUnitFormatter.java
    public class CucumberJavaSurefireTestResultMatcher : GherkinTestRunnerResultMatcher
    {
        /// <summary>
        /// CanProcess compares the whole string case-insensitively, so the trailing slash must be
        /// present in the run's identifier.
        /// </summary>
        public const string TestFrameworkIdentifier = "executor://cucumber/java/surefire/";

        public override string ServiceDescription => "Cucumber Java Maven Surefire";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.Equals(TestFrameworkIdentifier, System.StringComparison.InvariantCultureIgnoreCase);
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args)
        {
            var scenarioName = scenarioLocalTestCase.Name;
            var featureName = featureFileSourceDocument.Name;
            // Outline results carry the examples name and example number after the scenario name,
            // so only prefixes can be compared. For feature "Login" and scenario "Valid user", a
            // class name "Login - Valid user - Admins" and a test name "Login - Valid user -
            // Admins - Example #2" both pass.
            if (scenarioLocalTestCase.IsScenarioOutline)
            {
                // PARAMETERIZE = true
                return new MatchResultSelector($"<className> starts with '{featureName} -' and <testName> starts with '{featureName} - {scenarioName} -'",
                    tr => tr.ClassName != null && tr.ClassName.StartsWith($"{featureName} -") && tr.GetTestName().StartsWith($"{featureName} - {scenarioName} -"));
            }

            // PARAMETERIZE = false
            return new MatchResultSelector($"<className> is '{featureName}' and <testName> is '{featureName} - {scenarioName}'",
                tr => tr.ClassName == featureName && tr.GetTestName() == $"{featureName} - {scenarioName}");
        }

        public override IDictionary<string, string> GetInvocationArguments(LocalTestResult testResult, ILocalTestCase localTestCase, ISourceDocument sourceDocument, TestRunnerResultMatcherArgs args)
        {
            // When the result carries a positive scenario line property, the base lookup wins and
            // the name parsing below is skipped.
            var invocationArguments = base.GetInvocationArguments(testResult, localTestCase, sourceDocument, args);
            if (invocationArguments != null)
            {
                return invocationArguments;
            }

            var parentLocalTestCase = localTestCase.AsScenarioLocalTestCase();
            // Plain scenarios and outlines without Examples have no argument values to recover.
            if (!parentLocalTestCase.IsScenarioOutline || parentLocalTestCase.ScenarioOutline.Examples == null)
            {
                return null;
            }

            var featureFileSourceDocument = sourceDocument.AsFeatureFileLocalTestCaseContainer();

            var scenarioName = parentLocalTestCase.Name;
            var featureName = featureFileSourceDocument.Name;
            // The names are regex-escaped so punctuation in them is taken literally. A null class
            // name becomes an empty string, which can never match, and the greedy group takes
            // everything after the third " - " to the end.
            var classNameMatch = Regex.Match(testResult.ClassName ?? "", $"^{Regex.Escape(featureName)} - {Regex.Escape(scenarioName)} - (?<examplesName>.+)$");
            if (!classNameMatch.Success) return null;

            var examplesName = classNameMatch.Groups["examplesName"].Value;

            var testNamePrefix = $"{featureName} - {scenarioName} - {examplesName} - ";
            // This pattern is not anchored, and the digits after "Example #" are the 1-based row
            // number, e.g. "#2".
            var testNameMatch = Regex.Match(testResult.GetTestName(), $"{Regex.Escape(testNamePrefix)}Example #(?<exampleNo>\\d+)");
            if (!testNameMatch.Success) return null;

            var exampleNo = int.Parse(testNameMatch.Groups["exampleNo"].Value);

            // The block is first looked up by exact, case-sensitive name. If no block has that
            // name, the first unnamed block is used.
            Examples examples = parentLocalTestCase.ScenarioOutline.Examples.FirstOrDefault(e => examplesName.Equals(e.Name));
            if (examples == null)
            {
                examples = parentLocalTestCase.ScenarioOutline.Examples.FirstOrDefault(e => string.IsNullOrEmpty(e.Name));
            }

            if (examples == null)
            {
                return null;
            }

            // The number is converted to a 0-based index: "Example #2" selects the second body
            // row. A number of 0 or one beyond the row count yields null.
            var exampleSet = examples.TableBody.ElementAtOrDefault(exampleNo - 1);
            if (exampleSet == null)
            {
                return null;
            }

            return GetInvocationArgumentsFromExample(examples, exampleSet);
        }
    }
}
