/*
 * Converts between plain Gherkin step text and the synchronizer's TestStepData arrays, in both
 * directions. ParseSteps wraps the text in a synthetic feature and scenario and parses it in the
 * configured default language. It then reads back the steps, any '#name:' prefix comments above
 * them and the example rows of a Scenario Outline. GetGherkinText writes steps, prefix comments
 * and example rows back into text, so both directions use the one dialect fixed in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Gherkin;
using Gherkin.Ast;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Gherkin;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;
using BelroDor.Tracing;

namespace BelroDor.Integration.Jira
{
    public class GherkinStepParser
    {
        private readonly SyncSettings _settings;
        private readonly BelroDorTracer _tracer;
        private readonly BelroDorInnerGherkinParser _parser;
        private readonly GherkinDialect _gherkinDialect;
        private readonly GherkinLocalTestCaseFormatter _gherkinFormatter;

        public GherkinStepParser(SyncSettings settings, BelroDorTracer tracer)
        {
            _settings = settings;
            _tracer = tracer;

            // The dialect and keyword parser below both come from this parser, so parsing and
            // formatting share the language set by DefaultFeatureLanguage.
            _parser = new BelroDorInnerGherkinParser(_settings.DefaultFeatureLanguage);
#pragma warning disable 612
            _gherkinDialect = _parser.DialectProvider.DefaultDialect;
#pragma warning restore 612
            GherkinKeywordParser keywordParser = new GherkinKeywordParser(_gherkinDialect);
            _gherkinFormatter = CreateFormatter(keywordParser);
        }

        /// <summary>
        /// Virtual hook called from the base constructor, so an override runs before a subclass's
        /// own constructor body and cannot rely on fields that body sets.
        /// </summary>
        protected virtual GherkinLocalTestCaseFormatter CreateFormatter(GherkinKeywordParser keywordParser)
        {
            return new GherkinLocalTestCaseFormatter(keywordParser);
        }

        public virtual TestStepData[] ParseSteps(string gherkinText, out TestCaseDataRow[] testCaseParameterValues)
        {
            // Stays null for plain scenarios, empty input and parse failures; only a Scenario
            // Outline assigns it.
            testCaseParameterValues = null;

            if (string.IsNullOrWhiteSpace(gherkinText))
                return Array.Empty<TestStepData>();

            List<TestStepData> stepData = new List<TestStepData>();
            try
            {
                // Bare step text is not a valid feature file, so the dialect's first Feature and
                // Scenario keywords are prepended as two header lines.
                string scenario = _gherkinDialect.FeatureKeywords[0] + ": Imported feature\r\n" + _gherkinDialect.ScenarioKeywords[0] + ": Imported scenario\r\n" + gherkinText;
#pragma warning disable 612
                var document = _parser.Parse(scenario, "imported.feature");
#pragma warning restore 612
                // Only the first Scenario child is read; children of other types are skipped by
                // OfType, and a document with none gives an empty result.
                var firstScenario = document.Feature?.Children?.OfType<Scenario>().FirstOrDefault();
                if (firstScenario == null)
                    return Array.Empty<TestStepData>();

                // The flag is passed to each step conversion and also decides whether example rows
                // are read below.
                bool isSceneroOutline = firstScenario is ScenarioOutline;

                foreach (var step in firstScenario.Steps)
                {
                    string prefix = null;
                    if (step.Location != null)
                    {
                        // A prefix comment must sit on the line directly above its step; the two
                        // header lines shift steps and comments alike, so the arithmetic still
                        // holds.
                        var comment = document.Comments.FirstOrDefault(c => c.Location?.Line == step.Location.Line - 1);
                        // The pattern needs '#' followed at once by word characters and a colon,
                        // so '#ref: A-1' gives the prefix 'ref: A-1', while '# note' is ignored.
                        if (comment != null && Regex.IsMatch(comment.Text, @"^\#\w+\:"))
                            prefix = comment.Text.TrimStart('#');
                    }

                    var testStep = new TestStepData
                    {
                        ActionStep = GherkinLocalTestCaseAnalyzer.GetStepData(step, isSceneroOutline, prefix)
                    };

                    stepData.Add(testStep);
                }

                if (isSceneroOutline)
                {
                    var parameters = new List<TestCaseDataRow>();
                    // Rows from every Examples block go into one list in order, and each cell is
                    // paired with the header cell at the same index: header |a|b| with row |1|2|
                    // gives a=1 and b=2.
                    foreach (var examples in ((ScenarioOutline)firstScenario).Examples)
                    {
                        string[] tableHeader = examples.TableHeader.Cells.Select(c => c.Value).ToArray();
                        parameters.AddRange(examples.TableBody.Select(tr => new TestCaseDataRow(tr.Cells.Select((c, cellIndex) => new TestCaseDataRowValue(tableHeader[cellIndex], c.Value)))));
                    }

                    testCaseParameterValues = parameters.ToArray();
                }
            }
            catch (Exception e)
            {
                // Parse errors are reported as a warning instead of being thrown; steps collected
                // before the failure are still returned, and the parameters stay null unless they
                // were already assigned.
                _tracer.TraceWarning(WarningCode.CannotParseScenario, "Unable to parse BDD script.", e);
            }

            return stepData.ToArray();
        }

        public string GetGherkinText(TestStepData[] steps, TestCaseDataRow[] testCaseParameters)
        {
            // Steps are expanded with GetSteps, formatted without forced indentation, trimmed at
            // the end and joined with newline characters.
            var testCaseText = string.Join("\n", steps.SelectMany(v => v.GetSteps()).Select(s =>
            {
                string stepText = _gherkinFormatter.GetStepText(s, forceIndentation: false).TrimEnd();
                // A prefixed step becomes a '#prefix' line, the step and a trailing newline, which
                // together with the join leaves a blank line before the next step; ParseSteps
                // reads that comment back as the prefix.
                return (s.Prefix != null ? "#" + s.Prefix + "\n" + stepText + "\n" : stepText);
            }));

            // Example rows are appended after a blank line only when there is at least one, which
            // mirrors the rows ParseSteps returns for an outline.
            if (testCaseParameters != null && testCaseParameters.Length > 0)
            {
                testCaseText += "\n\n" + _gherkinFormatter.GetScenarioOutlineExamplesText(testCaseParameters);
            }

            return testCaseText;
        }

    }
}
