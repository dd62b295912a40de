using System.Collections.Generic;
using System.Linq;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using TechTalk.SpecFlow;
using TechTalk.SpecFlow.Parser;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    /// <summary>
    /// Per-scenario state shared by the tasks; TestCaseSynchronizer and ShouldLinkToBranch can
    /// change during synchronization and carry over into a retried task.
    /// </summary>
    public class ScenarioDefinitionContext
    {
        public FeatureContext FeatureContext { get; set; }

        public ScenarioDefinition ScenarioDefinition { get; }
        public ITestCaseSynchronizer TestCaseSynchronizer { get; set; }
        public bool ShouldLinkToBranch { get; set; }

        public SpecFlowDocument Document => FeatureContext.Document;
        public IFeatureFileInput FeatureFileInput => FeatureContext.FeatureFileInput;
        public IBddProject BddProject => FeatureContext.BddProject;
        public global::Gherkin.GherkinDialect GherkinDialect => FeatureContext.GherkinDialect;

        public SpecFlowFeature Feature => Document.SpecFlowFeature;
        public Scenario Scenario => ScenarioDefinition as Scenario;
        public ScenarioOutline ScenarioOutline => ScenarioDefinition as ScenarioOutline;
        public bool IsScenarioOutline => ScenarioDefinition is ScenarioOutline;

        public IEnumerable<Tag> Tags
        {
            get
            {
                // Feature tags come first, then the scenario's own tags; duplicates are kept.
                return Feature.Tags.Concat(ScenarioDefinition.Tags());
            }
        }

        public ScenarioDefinitionContext(FeatureContext featureContext, ScenarioDefinition scenarioDefinition)
        {
            FeatureContext = featureContext;
            ScenarioDefinition = scenarioDefinition;
        }
    }
}
