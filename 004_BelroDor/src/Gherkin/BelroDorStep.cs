using Gherkin;
using Gherkin.Ast;

namespace BelroDor.Gherkin
{
    /// <summary>
    /// A step that knows the block (Given, When or Then) it belongs to, so that an "And" or "But"
    /// step after a "Then" counts as a Then step too.
    /// </summary>
    public class BelroDorStep : Step
    {
        public ScenarioBlock ScenarioBlock { get; }

        public BelroDorStep(Location location, string keyword, StepKeywordType keywordType, string text, StepArgument argument, ScenarioBlock scenarioBlock)
            : base(location, keyword, keywordType, text, argument)
        {
            ScenarioBlock = scenarioBlock;
        }
    }
}
