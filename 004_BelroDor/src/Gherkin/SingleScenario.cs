/*
 * A Gherkin scenario that passes an empty Examples array, not null, to the base constructor when
 * examples are omitted.
 */
using System;
using Gherkin.Ast;

namespace BelroDor.Gherkin
{
    public class SingleScenario : Scenario
    {
        public SingleScenario(Tag[] tags, Location location, string keyword, string name, string description, Step[] steps, Examples[] examples = null)
                : base(tags, location, keyword, name, description, steps, examples ?? Array.Empty<Examples>())
        {
        }
    }
}
