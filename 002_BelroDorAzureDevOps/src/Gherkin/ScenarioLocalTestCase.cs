/*
 * Adapts a Gherkin scenario, with its feature and optional rule, into a local test case. An
 * outline counts as data-driven: its example rows across all Examples blocks are flattened into
 * name-to-value rows at construction. A plain scenario counts as one test and has null DataRows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using BelroDor.AzureDevOps.Parsing;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Expressions;

namespace BelroDor.AzureDevOps.Gherkin
{
    public class ScenarioLocalTestCase : ILocalTestCase
    {
        public Scenario Scenario { get; }
        public Rule Rule { get; }
        public Feature Feature { get; }
        public ILocalTestCaseTag[] Tags { get; }
        public string Name => Scenario.Name;
        public string Description => Scenario.Description;
        public TestCaseLink TestCaseLink { get; }
        public string TestedRule { get; }

        public ScenarioOutline ScenarioOutline => Scenario as ScenarioOutline;
        public bool IsScenarioOutline => Scenario is ScenarioOutline;
        public bool IsDataDrivenTest => IsScenarioOutline;
        public LocalTestCaseDataRow[] DataRows { get; }

        public int TestCount
        {
            get
            {
                var scenarioOutline = ScenarioOutline;
                if (scenarioOutline == null)
                    return 1;

                // Two Examples tables with 3 and 2 body rows give 5.
                return scenarioOutline.Examples.SelectMany(e => e.TableBody).Count();
            }
        }

        public ScenarioLocalTestCase([NotNull] Scenario scenario, [NotNull] Feature feature, TestCaseLink testCaseLink, [NotNull] ILocalTestCaseTag[] tags, Rule rule)
        {
            Scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
            Feature = feature;
            TestCaseLink = testCaseLink;
            Rule = rule;
            Tags = tags ?? Array.Empty<ILocalTestCaseTag>();
            // This must come after Scenario is assigned, because GetParamData reads it through
            // ScenarioOutline.
            DataRows = GetParamData();
            TestedRule = rule?.Name;
        }

        private LocalTestCaseDataRow[] GetParamData()
        {
            if (!IsScenarioOutline)
                return null;
            if (ScenarioOutline.Examples == null)
                return Array.Empty<LocalTestCaseDataRow>();

            // Header and row cells pair by position, and Zip stops at the shorter list: header a,b
            // with row 1,2 gives a=1, b=2.
            return ScenarioOutline.Examples.SelectMany(example => example.TableBody, (example, exampleRow) =>
                new LocalTestCaseDataRow(example.TableHeader.Cells.Zip(exampleRow.Cells, (h, v) => new KeyValuePair<string, string>(h.Value, v.Value)))).ToArray();
        }

        [ItemCanBeNull]
        internal IEnumerable<(Step Step, Background Background)> GetBackgroundSteps()
        {
            // Lazily yields the feature background steps before the rule's, each with the
            // background it came from.
            var background = Feature.GetBackground();
            if (background != null)
            {
                foreach (var step in background.Steps)
                {
                    yield return (step, background);
                }
            }

            var ruleBackground = Rule?.GetBackground();
            if (ruleBackground != null)
            {
                foreach (var step in ruleBackground.Steps)
                {
                    yield return (step, ruleBackground);
                }
            }
        }
    }
}
