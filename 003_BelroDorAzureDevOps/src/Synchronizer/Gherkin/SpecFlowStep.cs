/*
 * A Gherkin step that also records the SpecFlow ScenarioBlock (Given, When or Then) it belongs to.
 */
#nullable enable
using Gherkin.Ast;
using TechTalk.SpecFlow;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin
{
    public class SpecFlowStep : Step
    {
        public ScenarioBlock ScenarioBlock { get; }

        public SpecFlowStep(Location location, string keyword, string text, StepArgument? argument, ScenarioBlock scenarioBlock) : base(location, keyword, text, argument)
        {
            ScenarioBlock = scenarioBlock;
        }
    }
}
