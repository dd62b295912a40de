/*
 * A Gherkin step that also carries the ScenarioBlock given at construction, with everything else
 * left to the base.
 */
using Gherkin.Ast;

namespace BelroDor.AzureDevOps.Gherkin
{
    public class SpecFlowStep : Step
    {
        public ScenarioBlock ScenarioBlock { get; }

        public SpecFlowStep(Location location, string keyword, string text, StepArgument argument, ScenarioBlock scenarioBlock) : base(location, keyword, text, argument)
        {
            ScenarioBlock = scenarioBlock;
        }
    }
}
