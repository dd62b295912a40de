/*
 * Turns a Gherkin scenario test case into sync data: title, keyword prefix, tags, links, attached
 * files, steps and, for outline rows, parameter values. Analyze casts the artifact and passes it
 * to GetLocalTestCaseSource. That method emits background steps, then scenario steps, through
 * GetStepDataInternal, sharing one previousKeyword across both so repeated keywords are normalized
 * across that boundary. Step text, table cells and doc strings become ParameterizedText, where
 * `<name>` placeholders are recognized only inside scenario outlines.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Gherkin;
using Gherkin.Ast;
using BelroDor.Analyzing;

namespace BelroDor.Gherkin
{
    public class GherkinLocalTestCaseAnalyzer : ILocalArtifactAnalyzer
    {
        /// <summary>
        /// Captures the text between angle brackets, so "&lt;a&gt; and &lt;b&gt;" yields two
        /// matches named "a" and "b"; the class excludes '&gt;' so a match never spans two
        /// placeholders.
        /// </summary>
        internal static readonly Regex ParamRe = new Regex(@"\<(?<name>[^\>]+)\>");

        public string ServiceDescription => "Gherkin scenario analyzer";

        public bool CanProcess(LocalArtifactAnalyzerArgs args)
        {
            return args.LocalArtifact is ScenarioLocalTestCase;
        }

        public ArtifactSyncData Analyze(LocalArtifactAnalyzerArgs args)
        {
            // The cast throws for any other artifact type, so callers are expected to have checked
            // CanProcess first.
            var scenarioLocalTestCase = (ScenarioLocalTestCase) args.LocalArtifact;
            return GetLocalTestCaseSource(scenarioLocalTestCase, args);
        }

        protected virtual ArtifactSyncData GetLocalTestCaseSource(ScenarioLocalTestCase scenarioLocalTestCase, LocalArtifactAnalyzerArgs args)
        {
            // The dialect is null when the source is not a feature file; no And keyword can then
            // be found, so keyword normalization leaves keywords unchanged.
            GherkinDialect localSourceDocumentDialect = (args.SourceDocument as FeatureFileSourceDocument)?.GherkinDialect;
            Scenario scenario = scenarioLocalTestCase.Scenario;
            ITagServices tagServices = args.TagServices;

            ArtifactSyncData syncData = new ArtifactSyncData
            {
                Title = scenario.Name,
                TitlePrefix = scenario.Keyword,
                Tags = tagServices.GetTagData(args.ArtifactSyncContext),
                Links = tagServices.GetLinkData(args.ArtifactSyncContext),
                AttachedFiles = tagServices.GetAttachedFileData(scenarioLocalTestCase, args)
            };

            bool isExampleRow = scenarioLocalTestCase.IsScenarioOutline;

            bool normalizeRepeatingKeyword = args.BelroDorSettings.Configuration.Synchronization.Format.NormalizeRepeatingStepKeywords;
            // Captured by both lambdas and passed by ref. AddRange enumerates each Select at once,
            // in order, so the last keyword of the background carries into the first scenario
            // step.
            string previousKeyword = null;

            syncData.TestSteps.AddRange(scenarioLocalTestCase
                .GetBackgroundSteps()
                .Select(backgroundStep => GetStepDataInternal(backgroundStep.Item1, localSourceDocumentDialect, scenario, normalizeRepeatingKeyword,
                    args.BelroDorSettings.Configuration.Synchronization.Format.PrefixBackgroundSteps ? backgroundStep.Item2.Keyword + ": " : null,
                    ref previousKeyword)));

            syncData.TestSteps.AddRange(scenario.Steps.Select(step =>
                GetStepDataInternal(step, localSourceDocumentDialect, scenario, normalizeRepeatingKeyword, null, ref previousKeyword)));

            if (isExampleRow)
            {
                syncData.ParamValues = GetParamData(scenarioLocalTestCase);
                syncData.ParameterDefinitions = GetParameterDefinitions(scenarioLocalTestCase);
            }

            return syncData;
        }

        protected virtual TestCaseParameterDefinition[] GetParameterDefinitions(ScenarioLocalTestCase scenarioLocalTestCase)
        {
            // Overrides can return typed column definitions; the base leaves them null.
            return null; // Native data rows don't have column types
        }

        private static ParameterizedText ParseParametrizedText(String text, Scenario scenario)
        {
            if (scenario is ScenarioOutline scenarioOutline)
            {
                return ParameterizedText.Parse(text, ParamRe, null,
                    match =>
                    {
                        Group nameGroup = match.Groups["name"];

                        // When the outline has examples, a placeholder counts as a parameter only
                        // if some trimmed header cell equals its name. For example, "<user>" with
                        // a "user" column is a parameter, while "<x>" with no such column stays
                        // literal text. Otherwise every match is accepted.
                        if ((string.IsNullOrEmpty(nameGroup.Value) || scenarioOutline.Examples != null) &&
                            scenarioOutline.Examples.Any())
                        {
                            return scenarioOutline.Examples.Any(e => e.TableHeader.Cells.Any(c => c.Value.Trim().Equals(nameGroup.Value)));
                        }

                        return true;
                    });
            }
            else
            {
                // Outside outlines, the whole text is literal, so angle brackets are never treated
                // as parameters.
                return new ParameterizedText(text);
            }
        }

        /// <summary>
        /// Standalone entry with no dialect and no normalization; each call starts with a fresh
        /// previousKeyword.
        /// </summary>
        internal static TestCaseStepSyncData GetStepData(Step step, Scenario scenario, String prefix = null)
        {
            string previousKeyword = null;
            return GetStepDataInternal(step, null, scenario, false, prefix, ref previousKeyword);
        }

        private static TestCaseStepSyncData GetStepDataInternal(Step step, GherkinDialect gherkinDialect, Scenario scenario,
            bool normalizeRepeatingStepKeywords, string prefix, ref string previousKeyword)
        {
            string keyword = step.Keyword;

            // Normalize repeated keywords
            if (normalizeRepeatingStepKeywords &&
                (step.KeywordType == StepKeywordType.Context ||
                 step.KeywordType == StepKeywordType.Action ||
                 step.KeywordType == StepKeywordType.Outcome))
            {
                // Trace: Given, And, Given gives Given, And, And. The And step is a conjunction,
                // so it is skipped and previousKeyword stays "Given". The third step therefore
                // matches and is replaced by the dialect's And keyword.
                if (previousKeyword == keyword)
                {
                    keyword = GetAndKeyword(gherkinDialect) ?? keyword;
                }
                else
                {
                    previousKeyword = keyword;
                }
            }

            var stepData = new TestCaseStepSyncData
            {
                Prefix = prefix,
                Keyword = keyword,
                Text = ParseParametrizedText(step.Text, scenario)
            };
            if (step is BelroDorStep belroDorStep)
            {
                // Only BelroDorStep carries a scenario block; plain steps keep the default value.
                stepData.IsOutcomeStep = belroDorStep.ScenarioBlock == ScenarioBlock.Then;
            }

            if (step.Argument is DataTable dataTableArg)
            {
                // Every table row, including the first, becomes an array of parsed cells, giving a
                // jagged rows-by-cells array.
                stepData.TableArgument = dataTableArg.Rows.Select(r =>
                    r.Cells.Select(c =>
                        ParseParametrizedText(c.Value, scenario)).ToArray()).ToArray();
            }
            else if (step.Argument is DocString docStringArg)
            {
                stepData.DocStringArgument = ParseParametrizedText(docStringArg.Content, scenario);
            }

            return stepData;
        }

        private static string GetAndKeyword(GherkinDialect gherkinDialect)
        {
            if (gherkinDialect == null)
            {
                return null;
            }

            // Skips the "* " wildcard so the replacement is a real word. If the dialect lists only
            // "* ", the result is null and the original keyword is kept.
            return gherkinDialect.AndStepKeywords
                .FirstOrDefault(keyword => keyword != "* ");
        }

        private TestCaseDataRow[] GetParamData(ScenarioLocalTestCase scenarioLocalTestCase)
        {
            // Null DataRows gives an empty array. Each row's key/value pairs become values in the
            // row's own order.
            return scenarioLocalTestCase.DataRows
                ?.Select(dr => new TestCaseDataRow(dr.Select(pv => new TestCaseDataRowValue(pv.Key, pv.Value))))
                .ToArray() ?? Array.Empty<TestCaseDataRow>();
        }
    }
}
