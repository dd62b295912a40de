using System.Collections.Generic;
using System.Linq;
using Gherkin;
using Gherkin.Ast;

namespace BelroDor.Gherkin
{
    /// <summary>
    /// Builds the Gherkin document with its source file path: scenarios with examples become
    /// <see cref="ScenarioOutline"/>s and steps become <see cref="BelroDorStep"/>s with their block.
    /// </summary>
    public class BelroDorAstBuilder : AstBuilder<GherkinDocumentWithSourcePath>, IAstBuilder<GherkinDocumentWithSourcePath>
    {
        private readonly string _sourceFilePath;
        private ScenarioBlock _scenarioBlock = ScenarioBlock.None;

        public BelroDorAstBuilder(string sourceFilePath)
        {
            _sourceFilePath = sourceFilePath;
        }

        void IAstBuilder<GherkinDocumentWithSourcePath>.StartRule(RuleType ruleType)
        {
            // Each background and scenario starts its own Given/When/Then sequence.
            if (ruleType == RuleType.Background || ruleType == RuleType.ScenarioDefinition)
                _scenarioBlock = ScenarioBlock.None;
            base.StartRule(ruleType);
        }

        protected override Step CreateStep(Location location, string keyword, StepKeywordType keywordType, string text, StepArgument argument, AstNode node)
        {
            // "And", "But" and "*" steps stay in the block of the step before them.
            _scenarioBlock = keywordType switch
            {
                StepKeywordType.Context => ScenarioBlock.Given,
                StepKeywordType.Action => ScenarioBlock.When,
                StepKeywordType.Outcome => ScenarioBlock.Then,
                _ => _scenarioBlock
            };
            return new BelroDorStep(location, keyword, keywordType, text, argument, _scenarioBlock);
        }

        protected override Scenario CreateScenario(IEnumerable<Tag> tags, Location location, string keyword, string name, string description, IEnumerable<Step> steps, IEnumerable<Examples> examples, AstNode node)
        {
            var examplesArray = examples?.ToArray() ?? [];
            if (examplesArray.Length == 0)
                return base.CreateScenario(tags, location, keyword, name, description, steps, examplesArray, node);
            return new ScenarioOutline(tags.ToArray(), location, keyword, name, description, steps.ToArray(), examplesArray);
        }

        protected override GherkinDocument CreateGherkinDocument(Feature feature, IEnumerable<Comment> comments, AstNode node)
        {
            return new GherkinDocumentWithSourcePath(feature, comments.ToArray(), _sourceFilePath);
        }
    }
}
