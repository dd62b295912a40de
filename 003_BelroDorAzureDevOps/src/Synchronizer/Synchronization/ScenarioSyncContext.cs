/*
 * Carries one scenario through synchronization together with its feature context and the test case
 * it is linked to. Most properties forward to FeatureContext, so that context must be set before
 * they are read. TestCaseSynchronizer is assigned by the synchronizers once a test case is opened
 * or created.
 */
using System.Collections.Generic;
using System.Linq;
using Gherkin;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public class ScenarioSyncContext
    {
        public FeatureContext FeatureContext { get; set; }

        public Scenario Scenario { get; }

        public ITestCaseSynchronizer TestCaseSynchronizer { get; set; }

        public bool ShouldLinkToBranch { get; set; }
        public GherkinDocument Document => FeatureContext.Document;
        public IFeatureFileInput FeatureFileInput => FeatureContext.FeatureFileInput;
        public IBddProject BddProject => FeatureContext.BddProject;
        public GherkinDialect GherkinDialect => FeatureContext.GherkinDialect;

        public Feature Feature => Document.Feature;
        /// <summary>
        /// These properties return null when the scenario is of the other kind; IsScenarioOutline
        /// tells which one applies.
        /// </summary>
        public SingleScenario SingleScenario => Scenario as SingleScenario;
        public ScenarioOutline ScenarioOutline => Scenario as ScenarioOutline;
        public bool IsScenarioOutline => Scenario is ScenarioOutline;
        
        /// <summary>
        /// Feature tags come first and the scenario's own tags follow, so tag checks based on this
        /// list also see tags set on the feature.
        /// </summary>
        public IEnumerable<Tag> Tags => Feature.Tags.Concat(Scenario.Tags());

        public ScenarioSyncContext(FeatureContext featureContext, Scenario scenario)
        {
            FeatureContext = featureContext;
            Scenario = scenario;
        }
    }
}
