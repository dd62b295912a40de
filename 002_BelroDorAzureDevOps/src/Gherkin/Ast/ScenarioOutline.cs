/*
 * Gherkin scenario-outline node that adds nothing to Scenario, passing every constructor argument,
 * examples included, straight to the base type.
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
