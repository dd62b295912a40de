/*
 * Base for all Gherkin result matchers. GetLocalTestCaseResultSelector converts a generic test
 * case and document into a scenario and a feature file, then hands them to the subclass selector.
 * GetInvocationArguments recovers outline example values by finding the Examples row whose line
 * equals the result's scenario line property. GetExpandedScenarioNameRe turns a scenario name
 * containing parameter placeholders into a regex fragment that subclasses anchor and match against
 * reported test names.
 */
using Gherkin.Ast;
using System.Text.RegularExpressions;
using BelroDor.Gherkin;
using BelroDor.Parsing;
using BelroDor.Plugins;

namespace BelroDor.PublishTestResults.Matchers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    // https://github.com/cucumber/behave/blob/master/behave/reporter/junit.py
    public abstract class GherkinTestRunnerResultMatcher : ITestRunnerResultMatcher, IService<TestRunnerResultMatcherArgs>
    {
        /// <summary>
        /// Name of the result property that holds the feature-file line of the example row that
        /// produced the result.
        /// </summary>
        public const string ScenarioLinePropertyName = "scenario-line";

        public abstract string ServiceDescription { get; }

        public abstract bool CanProcess(TestRunnerResultMatcherArgs args);

        protected abstract MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args);

        public virtual IDictionary<string, string> GetInvocationArguments(LocalTestResult testResult, ILocalTestCase localTestCase, ISourceDocument sourceDocument, TestRunnerResultMatcherArgs args)
        {
            // A missing property reads as 0, so results without a line skip this lookup.
            var scenarioLine = testResult.GetProperty<int>(ScenarioLinePropertyName, 0);
            if (scenarioLine <= 0) {
                return null;
            }

            var testCase = localTestCase.AsScenarioLocalTestCase();
            if (!testCase.IsScenarioOutline || testCase.ScenarioOutline.Examples == null) {
                return null;
            }

            foreach (var examples in testCase.ScenarioOutline.Examples)
            {
                // Blocks are searched in order, and the first row on that line in any block is
                // returned.
                var exampleSet = examples.TableBody.FirstOrDefault(r => r.Location.Line == scenarioLine);
                if (exampleSet != null) {
                    return GetInvocationArgumentsFromExample(examples, exampleSet);
                }
            }
            return null;
        }

        /// <summary>
        /// Header cells are paired with row cells by position. Zip stops at the shorter list, and
        /// repeated header values make ToDictionary throw. For example, header "count | price" with
        /// row "3 | 10" gives count=3 and price=10.
        /// </summary>
        protected Dictionary<string, string> GetInvocationArgumentsFromExample(Examples exampleSet, TableRow exampleRow)
        {
            return exampleSet.TableHeader.Cells.Zip(exampleRow.Cells, (h, v) => new {h, v })
                                         .ToDictionary(dr => dr.h.Value, dr => dr.v.Value);
        }

        public MatchResultSelector GetLocalTestCaseResultSelector(ILocalTestCase localTestCase, ISourceDocument sourceDocument, TestRunnerResultMatcherArgs args)
        {
            // Both conversions assume the test case came from a feature file, so every subclass
            // receives the Gherkin-specific types.
            var featureFileSourceDocument = sourceDocument.AsFeatureFileLocalTestCaseContainer();
            var scenarioLocalTestCase = localTestCase.AsScenarioLocalTestCase();
            return GetScenarioResultSelector(scenarioLocalTestCase, featureFileSourceDocument, args);
        }

        protected string GetExpandedScenarioNameRe(ScenarioLocalTestCase scenarioLocalTestCase)
        {
            // Scenarios that are not data-driven get null, and callers then fall back to exact or
            // escaped matching.
            if (!scenarioLocalTestCase.IsDataDrivenTest()) return null;

            var parameterNames = scenarioLocalTestCase.ParameterNames;
            var scenarioName = scenarioLocalTestCase.Name;
            // ParamRe locates placeholders and exposes each one's parameter in the group "name".
            var matches = GherkinLocalTestCaseAnalyzer.ParamRe.Matches(scenarioName);

            if (matches.Count == 0) return null;

            var sb = new StringBuilder();
            var lastEndIndex = 0;
            var foundParameter = false;

            foreach (var m in matches.OfType<Match>())
            {
                // Literal text between placeholders is escaped, so regex characters in the name
                // match only themselves.
                sb.Append(Regex.Escape(scenarioName.Substring(lastEndIndex, m.Index - lastEndIndex)));

                var name = m.Groups["name"].Value;
                // Only placeholders that name a real parameter become lazy wildcards. Any other
                // placeholder stays as escaped literal text.
                if (parameterNames.Contains(name))
                {
                    foundParameter = true;
                    sb.Append(".*?");
                }
                else
                {
                    sb.Append(Regex.Escape(m.Value));
                }

                lastEndIndex = m.Index + m.Length;
            }

            // Returns null when no placeholder named a parameter, because the pattern would then
            // be only the escaped name.
            if (!foundParameter) return null;

            // Appends the text after the last placeholder. For "Buy P items" with P a parameter,
            // the result is "Buy\ .*?\ items".
            sb.Append(Regex.Escape(scenarioName.Substring(lastEndIndex)));

            return sb.ToString();
        }
    }
}
