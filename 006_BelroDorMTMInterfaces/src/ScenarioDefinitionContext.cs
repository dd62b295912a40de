using System.Collections.Generic;
using System.Linq;
using BelroDor.MTM.Interfaces.TfsIntegration;
using Gherkin;
using Gherkin.Ast;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Parser;

namespace BelroDor.MTM.Interfaces
{
    /// <summary>
    /// One scenario definition (scenario or outline) of a parsed feature file, with the way to the
    /// next one. TestCaseSynchronizer is set during synchronization and is kept by Retry unless the
    /// test case has to be reloaded.
    /// </summary>
    public class ScenarioDefinitionContext
    {
        private readonly int index;

        public IBddProject BddProject { get; }
        public FeatureFileInput FeatureFileInput { get; }
        public SpecFlowDocument Document { get; }
        public GherkinDialect GherkinDialect { get; }
        public SyncSettings Settings { get; }
        public StepsContainer ScenarioDefinition { get; }
        public ITestCaseSynchronizer TestCaseSynchronizer { get; set; }

        public SpecFlowFeature Feature => Document.SpecFlowFeature;
        public ScenarioOutline ScenarioOutline => ScenarioDefinition as ScenarioOutline;
        public bool IsScenarioOutline => ScenarioDefinition is ScenarioOutline;

        /// <summary>
        /// Feature tags come first, then the scenario's own tags.
        /// </summary>
        public IEnumerable<Tag> Tags => Feature.Tags.Concat(ScenarioDefinition.Tags());

        public ScenarioDefinitionContext(IBddProject bddProject, FeatureFileInput featureFileInput, SpecFlowDocument document, GherkinDialect gherkinDialect, SyncSettings settings)
            : this(bddProject, featureFileInput, document, gherkinDialect, settings, 0)
        {
        }

        private ScenarioDefinitionContext(IBddProject bddProject, FeatureFileInput featureFileInput, SpecFlowDocument document, GherkinDialect gherkinDialect, SyncSettings settings, int index)
        {
            BddProject = bddProject;
            FeatureFileInput = featureFileInput;
            Document = document;
            GherkinDialect = gherkinDialect;
            Settings = settings;
            this.index = index;
            ScenarioDefinition = document.SpecFlowFeature.ScenarioDefinitions.ElementAtOrDefault(index);
        }

        /// <summary>
        /// The context of the following scenario definition of the same document, or null after the
        /// last one.
        /// </summary>
        public ScenarioDefinitionContext Next()
        {
            return At(Document, index + 1);
        }

        /// <summary>
        /// The same scenario definition in the re-parsed document, or null when it is gone.
        /// </summary>
        public ScenarioDefinitionContext Retry(SpecFlowDocument newDocument, bool reloadTestCase)
        {
            var context = At(newDocument, index);
            if (context != null && !reloadTestCase)
                context.TestCaseSynchronizer = TestCaseSynchronizer;
            return context;
        }

        private ScenarioDefinitionContext At(SpecFlowDocument document, int newIndex)
        {
            if (newIndex >= document.SpecFlowFeature.ScenarioDefinitions.Count())
                return null;
            return new ScenarioDefinitionContext(BddProject, FeatureFileInput, document, GherkinDialect, Settings, newIndex);
        }
    }

    public static class ScenarioDefinitionExtensions
    {
        /// <summary>
        /// The scenario's own tags; a background has none.
        /// </summary>
        public static IEnumerable<Tag> Tags(this StepsContainer scenarioDefinition)
        {
            return (scenarioDefinition as Scenario)?.Tags ?? Enumerable.Empty<Tag>();
        }
    }
}
