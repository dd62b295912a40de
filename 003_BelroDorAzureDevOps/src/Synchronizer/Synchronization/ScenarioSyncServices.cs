/*
 * Answers questions about a scenario from its tags, steps and examples, using only the sync
 * settings it holds. It decides scope and filtering through tag expressions and finds the linked
 * test case id. It also builds the tag and link lists written to a test case, the data for each
 * step and the parameter rows of a scenario outline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gherkin;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.Gherkin.TagExpressions;
using BelroDor.AzureDevOps.Synchronizer.Shared;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public class ScenarioSyncServices
    {
        private readonly SyncSettings _settings;

        public ScenarioSyncServices(SyncSettings settings)
        {
            _settings = settings;
        }

        public bool IsInScope(ScenarioSyncContext scenarioSyncContext)
        {
            // Passes true as the default for evaluating the expression; IsFiltered does the same,
            // and IsTaggedWithAny passes false.
            return _settings.TagScope.EvaluateWithDefault(scenarioSyncContext.Tags, true);
        }

        public bool IsFiltered(ScenarioSyncContext scenarioSyncContext)
        {
            return _settings.TagFilter.EvaluateWithDefault(scenarioSyncContext.Tags, true);
        }
        
        /// <summary>
        /// Searches only the scenario's own tags, not the feature tags. When no link tag is found,
        /// testCaseId is 0 and tagPrefix is null.
        /// </summary>
        public bool IsLinked(ScenarioSyncContext scenarioSyncContext, out int testCaseId, out string tagPrefix)
        {
            var testCaseIdFromTags = FindTestCaseIdFromTags(scenarioSyncContext.Scenario.Tags());
            testCaseId = testCaseIdFromTags?.Value ?? 0;
            tagPrefix = testCaseIdFromTags?.Key;
            return testCaseIdFromTags != null;
        }

        private KeyValuePair<string, int>? FindTestCaseIdFromTags(IEnumerable<Tag> tags)
        {
            return SharedBelroDorServices.FindTestCaseIdFromTags(tags, _settings.Configuration);
        }

        public bool IsTaggedWithAny(ScenarioSyncContext scenarioSyncContext, Gherkin.TagExpressions.ITagExpression tagExpression)
        {
            return tagExpression.EvaluateWithDefault(scenarioSyncContext.Tags, false);
        }

        public string[] GetTagData(ScenarioSyncContext scenarioSyncContext)
        {
            // Tags that carry ids are left out: the test case prefix, the branch prefix, "tfs" and
            // each work item link prefix, each followed by ":". Null prefixes are dropped first.
            var ignoredPrefixes = new[] { _settings.TestCaseTagPrefix, _settings.BranchTagPrefix, "tfs" }
                .Where(p => p != null)
                .Concat(_settings.WorkItemLinkPrefixes.Select(p => p.Prefix))
                .Select(t => t + ":")
                .ToArray();
            // With test case prefix "tc", "@tc:42" is skipped, while "@smoke" becomes "smoke" and
            // is passed to the transformation. A tag that the transformation maps to null is
            // dropped.
            var tags = scenarioSyncContext.Tags
                .Select(t => t.Name.TrimStart('@'))
                .Where(t => !ignoredPrefixes.Any(t.StartsWith))
                .Select(t => _settings.TagTransformation.FromGherkinTagToTfsTag(t))
                .Where(t => t != null)
                .ToArray();

            return tags;
        }

        public LinkData[] GetLinkData(ScenarioSyncContext scenarioSyncContext, IEnumerable<WorkItemLinkSpecification> linkSpecifications)
        {
            // Results are grouped by link specification, and within each group they follow the tag
            // order.
            return linkSpecifications
                .SelectMany(p => scenarioSyncContext.Tags
                    .Select(t => GetLinkDataFromTag(t, p))
                    .Where(l => l != null))
                .ToArray();
        }

        private LinkData GetLinkDataFromTag(Tag tag, WorkItemLinkSpecification linkSpec)
        {
            var tagName = tag.Name.TrimStart('@');
            var linkPrefix = linkSpec.Prefix + ":";
            if (!tagName.StartsWith(linkPrefix))
            {
                return null;
            }
            if (!int.TryParse(tagName.Substring(linkPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int targetId))
            {
                return null;
            }

            return new LinkData
            {
                WorkItemId = targetId,
                Type = linkSpec.Type
            };
        }

        public TestStepSourceData GetStepData(Step step, string prefix = null)
        {
            TestStepSourceData testStepSourceData = new TestStepSourceData
            {
                Prefix = prefix,
                Keyword = step.Keyword,
                Text = step.Text,
            };

            if (step is SpecFlowStep specFlowStep)
            {
                // Only SpecFlow steps set IsThenStep; for any other step type it keeps its
                // default.
                testStepSourceData.IsThenStep = specFlowStep.ScenarioBlock == TechTalk.SpecFlow.ScenarioBlock.Then;
            }

            if (step.Argument is DataTable dataTable)
            {
                // Every row of the data table is copied in order, each as an array of cell values.
                testStepSourceData.TableArgument = dataTable.Rows.Select(r => r.Cells.Select(c => c.Value).ToArray()).ToArray();
            }

            if (step.Argument is DocString docString)
            {
                testStepSourceData.DocStringArgument = docString.Content;
            }

            return testStepSourceData;
        }


        /// <summary>
        /// Only valid for scenario outlines, since it reads ScenarioOutline. Builds one dictionary
        /// for each body row across all Examples blocks, pairing header cells with row cells; with
        /// header a, b and row 1, 2 the result is a=1, b=2, with the keys escaped. Zip stops at the
        /// shorter row, and ToDictionary throws if two escaped header names are equal.
        /// </summary>
        public IDictionary<string, string>[] GetParamData(ScenarioSyncContext scenarioSyncContext)
        {
            return scenarioSyncContext.ScenarioOutline.Examples.SelectMany(
                example => example.TableBody,
                (example, exampleRow) =>
                example.TableHeader.Cells
                    .Zip(exampleRow.Cells, (h, v) => new
                    {
                        Key = h.Value,
                        v.Value
                    })
                    .ToDictionary(p => TfsIntegration.TestCaseStepEscaping.EscapeParameterName(p.Key), p => p.Value)).ToArray();
        }
    }
}
