/*
 * Represents a scenario outline as a distinct type and passes every constructor argument, examples
 * included, unchanged to Scenario.
 */
using Gherkin.Ast;

namespace Gherkin.Ast
{
    public class ScenarioOutline : Scenario
    {
        public ScenarioOutline(Tag[] tags, Location location, string keyword, string name, string description, Step[] steps, Examples[] examples)
            : base(tags, location, keyword, name, description, steps, examples)
        {
        }
    }
}
