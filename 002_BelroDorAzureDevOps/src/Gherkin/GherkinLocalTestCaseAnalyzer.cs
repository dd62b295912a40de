/*
 * Turns a parsed Gherkin scenario into TestCaseSourceData: title and keyword from the scenario,
 * tags, links and attached files from the tag services, then background steps followed by the
 * scenario's own steps, and for scenario outlines the example rows as parameter sets. Analyze
 * casts without a check, so callers must ask CanProcess first. Step text, table cells and doc
 * strings are parsed into parameters only for outlines; plain scenarios keep them as literal text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.TfsIntegration;

namespace BelroDor.AzureDevOps.Gherkin
{
    public class GherkinLocalTestCaseAnalyzer : ILocalTestCaseAnalyzer
    {
        public string ServiceDescription => "Gherkin scenario analyzer";

        public bool CanProcess(LocalTestCaseAnalyzerArgs args)
        {
            return args.LocalTestCase is ScenarioLocalTestCase;
        }

        public TestCaseSourceData Analyze(LocalTestCaseAnalyzerArgs args)
        {
            var scenarioLocalTestCase = (ScenarioLocalTestCase) args.LocalTestCase;
            return GetLocalTestCaseSource(scenarioLocalTestCase, args);
        }

        internal static readonly Regex ParamRe = new Regex(@"\<(?<name>[^\>]+)\>");

        protected virtual TestCaseSourceData GetLocalTestCaseSource(ScenarioLocalTestCase scenarioLocalTestCase, LocalTestCaseAnalyzerArgs args)
        {
            Scenario scenario = scenarioLocalTestCase.Scenario;
            var tagServices = args.TagServices;

            TestCaseSourceData localTestCaseSource = new TestCaseSourceData
            {
                Title = scenario.Name,
                TitlePrefix = scenario.Keyword,
                Tags = tagServices.GetTagData(scenarioLocalTestCase),
                Links = tagServices.GetLinkData(scenarioLocalTestCase),
                AttachedFiles = tagServices.GetAttachedFileData(scenarioLocalTestCase, args)
            };

            bool isScenarioOutline = scenarioLocalTestCase.IsScenarioOutline;

            // Background steps are added first, matching the order in which Gherkin runs them;
            // with PrefixBackgroundSteps on, each gets the background keyword plus ": " as prefix,
            // e.g. "Background: ", which the formatter later uses to recognise them.
            var backgroundSteps = scenarioLocalTestCase
                .GetBackgroundSteps()
                .Select(backgroundStep => GetStepData(backgroundStep.Step, isScenarioOutline,
                    args.SyncSettings.PrefixBackgroundSteps ? backgroundStep.Background.Keyword + ": " : null));
            localTestCaseSource.TestSteps.AddRange(backgroundSteps);

            localTestCaseSource.TestSteps.AddRange(scenario.Steps.Select(step => GetStepData(step, isScenarioOutline)));

            // Plain scenarios have no example rows, so ParamValues keeps its initial value.
            if (isScenarioOutline)
            {
                localTestCaseSource.ParamValues = GetParamData(scenarioLocalTestCase);
            }

            return localTestCaseSource;
        }

        private static ParameterizedText ParseParametrizedText(string text, bool isScenarioOutline)
        {
            // Outside outlines "<x>" is ordinary text, so it is wrapped whole instead of parsed
            // with ParamRe.
            return isScenarioOutline ? ParameterizedText.Parse(text, ParamRe, null) : new ParameterizedText(text);
        }

        internal static TestStepSourceData GetStepData(Step step, bool isScenarioOutline, string prefix = null)
        {
            var localTestCaseStep = new TestStepSourceData
            {
                Prefix = prefix,
                Keyword = step.Keyword,
                Text = ParseParametrizedText(step.Text, isScenarioOutline)
            };

            // Only a SpecFlowStep knows its block, so an And following a Then also counts as a
            // Then step; other step types leave IsThenStep at its default.
            if (step is SpecFlowStep specFlowStep)
            {
                localTestCaseStep.IsThenStep = specFlowStep.ScenarioBlock == ScenarioBlock.Then;
            }

            if (step.Argument is DataTable table)
            {
                // The header row is included, and each cell is parsed on its own so outline
                // placeholders inside tables stay parameters.
                localTestCaseStep.TableArgument =
                    table.Rows.Select(r => r.Cells.Select(c => ParseParametrizedText(c.Value, isScenarioOutline)).ToArray()).ToArray();
            }

            if (step.Argument is DocString docString)
            {
                localTestCaseStep.DocStringArgument = ParseParametrizedText(docString.Content, isScenarioOutline);
            }

            return localTestCaseStep;
        }

        private TestCaseParameters[] GetParamData(ScenarioLocalTestCase scenarioLocalTestCase)
        {
            // One TestCaseParameters per data row, in row order; the escaped key becomes the
            // parameter name while the raw key is kept next to the value.
            return scenarioLocalTestCase.DataRows.Select(dr => new TestCaseParameters(dr.Select(pv => new TestCaseParameterData(TestCaseStepEscaping.EscapeParameterName(pv.Key), pv.Value, pv.Key)))).ToArray();
        }
    }
}
