/*
 * Wraps one parsed Gherkin feature document together with the project, source file, dialect,
 * updater, keyword parser and scenario test cases that belong to it, and hands out source text
 * through the updater. The constructor rejects a null dialect, project or source file, but accepts
 * a null updater or keyword parser. Name and Description are copied from the feature once. They
 * stay null when the document has no feature, and they do not follow later edits.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Projects;
using System.Linq;
using Gherkin;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.TfsIntegration;

namespace BelroDor.AzureDevOps.Gherkin
{
    public class FeatureFileLocalTestCaseContainer : ILocalTestCaseContainer
    {
        public IBddProject BddProject { get; }

        public ISourceFile SourceFile { get; }

        public string Name { get; }

        public string Description { get; }

        public global::Gherkin.Ast.GherkinDocument GherkinDocument { get; }

        public GherkinDialect GherkinDialect { get; }

        public ILocalTestCaseContainerUpdater Updater { get; }

        public IKeywordParser KeywordParser { get; }

        public ILocalTestCase[] LocalTestCases { get; }

        public FeatureFileLocalTestCaseContainer(
            global::Gherkin.Ast.GherkinDocument gherkinDocument, GherkinDialect gherkinDialect, ILocalTestCaseContainerUpdater updater,
            IBddProject bddProject, ISourceFile sourceFile, IKeywordParser keywordParser,
            IEnumerable<ScenarioLocalTestCase> localTestCases)
        {
            GherkinDocument = gherkinDocument;
            GherkinDialect = gherkinDialect ?? throw new System.ArgumentNullException(nameof(gherkinDialect));
            Updater = updater;
            BddProject = bddProject ?? throw new System.ArgumentNullException(nameof(bddProject));
            SourceFile = sourceFile ?? throw new System.ArgumentNullException(nameof(sourceFile));
            KeywordParser = keywordParser;
            // A null scenario sequence becomes an empty array, so callers can enumerate
            // LocalTestCases without a null check. The items are cast to the interface, not
            // copied.
            LocalTestCases = (localTestCases != null ? localTestCases.Cast<ILocalTestCase>().ToArray() : null) ?? new ILocalTestCase[0];
            Name = gherkinDocument.Feature?.Name;
            Description = gherkinDocument.Feature?.Description;
        }

        public virtual string GetLocalTestCaseSource(ILocalTestCase localTestCase)
        {
            // Source text is only available when the updater is a FeatureFileUpdater; any other
            // updater, or none, yields null.
            var updater = Updater as FeatureFileUpdater;
            if (updater != null)
            {
                return updater.GetScenarioSource(localTestCase);
            }
            return null;
        }

        public virtual string GetLocalTestCaseContainerSource()
        {
            var updater = Updater as FeatureFileUpdater;
            if (updater != null)
            {
                return updater.GetFeatureSource();
            }
            return null;
        }
    }
}
