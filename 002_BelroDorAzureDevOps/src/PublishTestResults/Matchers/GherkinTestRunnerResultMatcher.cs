using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Gherkin;
using BelroDor.AzureDevOps.Parsing;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    /// <summary>
    /// Base of the matchers of Gherkin scenarios: each runner's matcher says how the results of a
    /// scenario of a feature file are named; the example row of a result is found by the source
    /// line of its row ("scenario-line", set by the loaders that know it).
    /// </summary>
    public abstract class GherkinTestRunnerResultMatcher : ITestRunnerResultMatcher
    {
        public const string ScenarioLinePropertyName = "scenario-line";

        public abstract string ServiceDescription { get; }

        public abstract bool CanProcess(TestRunnerResultMatcherArgs args);

        protected abstract MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer, TestRunnerResultMatcherArgs args);

        public MatchResultSelector GetLocalTestCaseResultSelector(ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            return GetScenarioResultSelector(localTestCase.AsScenarioLocalTestCase(), localTestCaseContainer.AsFeatureFileLocalTestCaseContainer(), args);
        }

        public virtual IDictionary<string, string> GetDataRow(TestRunTestResult testResult, TestRunTestDefinition testDefinition, ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            var scenarioLine = testResult.GetProperty(ScenarioLinePropertyName, 0);
            var examples = localTestCase.AsScenarioLocalTestCase().Scenario.Examples;
            if (scenarioLine <= 0 || examples == null)
                return null;

            foreach (var exampleSet in examples)
            {
                var row = exampleSet.TableBody?.FirstOrDefault(r => r.Location.Line == scenarioLine);
                if (row != null)
                    return GetDataRowFromExample(exampleSet, row);
            }
            return null;
        }

        /// <summary>
        /// Header cells and row cells are paired by position.
        /// </summary>
        protected Dictionary<string, string> GetDataRowFromExample(Examples examples, TableRow row)
        {
            return examples.TableHeader.Cells.Zip(row.Cells, (h, c) => (h.Value, c.Value))
                .ToDictionary(p => p.Item1, p => p.Item2);
        }

        /// <summary>
        /// The pattern of the names of an outline's results, where each &lt;parameter&gt; of the
        /// outline's name matches any text, e.g. "Add &lt;a&gt;" gives "Add\ .*?"; null when the
        /// name holds no parameter of the outline.
        /// </summary>
        protected string GetExpandedScenarioNameRe(ScenarioLocalTestCase scenarioLocalTestCase)
        {
            if (!scenarioLocalTestCase.IsDataDrivenTest)
                return null;

            var parameterNames = scenarioLocalTestCase.GetTestCaseParameterDefinitions();
            var scenarioName = scenarioLocalTestCase.Name;
            var result = new StringBuilder();
            var lastIndex = 0;
            var foundParameter = false;
            foreach (Match match in GherkinLocalTestCaseAnalyzer.ParamRe.Matches(scenarioName))
            {
                var isParameter = parameterNames.Contains(match.Groups["name"].Value);
                foundParameter |= isParameter;
                result.Append(Regex.Escape(scenarioName.Substring(lastIndex, match.Index - lastIndex)));
                result.Append(isParameter ? ".*?" : Regex.Escape(match.Value));
                lastIndex = match.Index + match.Length;
            }

            if (!foundParameter)
                return null;
            return result.Append(Regex.Escape(scenarioName.Substring(lastIndex))).ToString();
        }
    }
}
