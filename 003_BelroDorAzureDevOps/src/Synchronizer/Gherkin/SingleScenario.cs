/*
 * A plain Scenario whose constructor passes an empty array to the base when no examples are given.
 */
#nullable enable
using Gherkin.Ast;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin
{
    public class SingleScenario : Scenario
    {
        public SingleScenario(Tag[] tags, Location location, string keyword, string name, string description, Step[] steps, Examples?[]? examples = null) : base(tags, location, keyword, name, description, steps, examples ?? new Examples[0])
        {
        }
    }
}
