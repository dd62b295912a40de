/*
 * Turns a scenario's context into the data that synchronization needs, all driven by SyncSettings.
 * It checks scope and filter through the configured tag expressions, finds a linked test case id
 * from tags, and picks out the tags to copy and the numeric work-item links. It also builds step
 * descriptions and one parameter dictionary per example row. The methods are independent; they
 * share only the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.Gherkin.TagExpressions;
using BelroDor.AzureDevOps.Synchronizer.Shared;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;
using TechTalk.SpecFlow.Parser;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public class ScenarioDefinitionServices
    {
        private readonly SyncSettings _settings;

        public ScenarioDefinitionServices(SyncSettings settings)
        {
            _settings = settings;
        }

        public bool IsInScope(ScenarioDefinitionContext scenarioDefinitionContext)
        {
            // IsInScope and IsFiltered pass true as the default to EvaluateWithDefault, whereas
            // IsTaggedWithAny passes false.
            return _settings.TagScope.EvaluateWithDefault(scenarioDefinitionContext.Tags, defaultValue: true);
        }

        public bool IsFiltered(ScenarioDefinitionContext scenarioDefinitionContext)
        {
            return _settings.TagFilter.EvaluateWithDefault(scenarioDefinitionContext.Tags, defaultValue: true);
        }
        
        public bool IsLinked(ScenarioDefinitionContext scenarioDefinitionContext, out int testCaseId, out string tagPrefix)
        {
            // When no tag is found, the method returns false, with testCaseId set to 0 and
            // tagPrefix set to null.
            var result = FindTestCaseIdFromTags(scenarioDefinitionContext.ScenarioDefinition.Tags());
            testCaseId = result?.Value ?? 0;
            tagPrefix = result?.Key;
            return result != null;
        }

        private KeyValuePair<string,int>? FindTestCaseIdFromTags(IEnumerable<Tag> tags)
        {
            return SharedBelroDorServices.FindTestCaseIdFromTags(tags, _settings.Configuration);
        }

        public bool IsTaggedWithAny(ScenarioDefinitionContext scenaroiDefinitionContext, Gherkin.TagExpressions.ITagExpression tagExpression)
        {
            return tagExpression.EvaluateWithDefault(scenaroiDefinitionContext.Tags, defaultValue: false);
        }

        public string[] GetTagData(ScenarioDefinitionContext scenarioDefinitionContext)
        {
            // Null prefixes are dropped before ":" is appended, and "tfs" is always ignored. The
            // work-item link prefixes are added without a null check. For example, with
            // TestCaseTagPrefix "tc", the tag "@tc:12" becomes "tc:12" and is excluded, while
            // "@smoke" is kept as "smoke".
            var ignoredPrefixes =
                new[] {_settings.TestCaseTagPrefix, _settings.BranchTagPrefix, "tfs"}
                    .Where(p => p != null)
                    .Concat(_settings.WorkItemLinkPrefixes.Select(p => p.Prefix))
                    .Select(t => t + ":")
                    .ToArray();

            return
                scenarioDefinitionContext.Tags.Select(t => t.Name.TrimStart('@'))
                    .Where(t => !ignoredPrefixes.Any(t.StartsWith))
                    .ToArray();
        }

        public LinkData[] GetLinkData(ScenarioDefinitionContext scenarioDefinitionContext, WorkItemLinkSpecification[] linkSpecifications)
        {
            // Results are grouped by link specification in the order given, and within each group
            // by tag order. Tags that do not match are dropped.
            return
                linkSpecifications
                    .SelectMany(p => scenarioDefinitionContext.Tags.Select(t => GetLinkDataFromTag(t, p))
                        .Where(l => l != null)).ToArray();
        }

        private LinkData GetLinkDataFromTag(Tag tag, WorkItemLinkSpecification linkSpec)
        {
            var tagText = tag.Name.TrimStart('@');
            var linkTagPrefix = linkSpec.Prefix + ":";

            if (!tagText.StartsWith(linkTagPrefix))
                return null;

            int tagId;

            // Parsing uses the invariant culture. With prefix "story", the tag "@story:42" gives
            // id 42, while "@story:abc" or "@story:" gives null and is skipped.
            if (!int.TryParse(tagText.Substring(linkTagPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out tagId))
                return null;

            return new LinkData()
                   {
                       WorkItemId = tagId,
                       Type = linkSpec.Type
                   };
        }

        public TestStepSourceData GetStepData(Step step, string prefix = null)
        {
            // IsExpectedResult is true only for a SpecFlowStep in a Then block. A plain Step
            // compares null with Then, which gives false.
            var result = new TestStepSourceData
                         {
                             Prefix = prefix,
                             Keyword = step.Keyword,
                             Text = step.Text,
                             IsExpectedResult = (step as SpecFlowStep)?.ScenarioBlock == ScenarioBlock.Then,
                         };
            var tableArgument = step.Argument as DataTable;
            if (tableArgument != null)
            {
                // Each row of the table becomes an array of its cell values.
                result.TableArgument = 
                    tableArgument
                        .Rows
                        .Select(r => r.Cells.Select(c => c.Value).ToArray())
                        .ToArray();
            }
            var docArgument = step.Argument as DocString;
            if (docArgument != null)
            {
                result.DocStringArgument = docArgument.Content;
            }
            return result;
        }

        public IDictionary<string, string>[] GetParamData(ScenarioDefinitionContext scenaroiDefinitionContext)
        {
            // Rows from all examples blocks are flattened into one array. Each header cell is
            // zipped with the row's cell at the same position, and Zip stops at the shorter of the
            // two. For example, header |a|b| and row |1|2| give the escaped name of a mapped to
            // "1" and of b mapped to "2". ToDictionary throws if two header names escape to the
            // same key.
            return
                scenaroiDefinitionContext.ScenarioOutline.Examples
                    .SelectMany(example => example.TableBody,
                        (example, exampleRow) =>
                            example.TableHeader.Cells.Zip(exampleRow.Cells, (h, v) => new {h.Value, Param = v.Value})
                                .ToDictionary(p => TestCaseStepEscaping.EscapeParameterName(p.Value), p => p.Param))
                    .ToArray();
        }
    }
}
