/*
 * Holds, for one feature file, the BDD project it belongs to, the file input, its parsed Gherkin
 * document and the Gherkin dialect used to parse it. All four are set once in the constructor and
 * are read-only afterwards.
 */
using Gherkin;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Projects;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public class FeatureContext
    {
        public IBddProject BddProject { get; }
        public IFeatureFileInput FeatureFileInput { get; }
        public GherkinDocument Document { get; }
        public GherkinDialect GherkinDialect { get; }

        public FeatureContext(IBddProject bddProject, IFeatureFileInput featureFileInput, GherkinDocument document, GherkinDialect gherkinDialect)
        {
            BddProject = bddProject;
            FeatureFileInput = featureFileInput;
            Document = document;
            GherkinDialect = gherkinDialect;
        }
    }
}
