/*
 * A scenario built without examples; a null examples argument becomes an empty array before
 * reaching the Gherkin base.
 */
using Gherkin.Ast;

namespace BelroDor.AzureDevOps.Gherkin
{
    public class SingleScenario : Scenario
    {
        public SingleScenario(Tag[] tags, Location location, string keyword, string name, string description,
            Step[] steps, Examples[] examples = null) : 
            base(tags, location, keyword, name, description, steps, examples ?? new Examples[0])
        {
        }
    }
}
