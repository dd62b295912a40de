#nullable enable
using Gherkin;
using Gherkin.Ast;
using BelroDor.Parsing;
using BelroDor.Projects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Gherkin
{
    /// <summary>
    /// Represents a local test case container (in this context a feature file).
    /// </summary>
    public class FeatureFileLocalTestCaseContainer : ILocalTestCaseContainerV5
    {
        /// <summary>
        /// Gets the BDD project for the feature file.
        /// </summary>
        public IBddProject BddProject { get; }
        /// <summary>
        /// Gets the source file for the feature file.
        /// </summary>
        public ISourceFile SourceFile { get; }
        /// <summary>
        /// Gets the name of the feature.
        /// </summary>
        public string? Name { get; }
        /// <summary>
        /// Gets the description of the feature.
        /// </summary>
        public string? Description { get; }

        /// <summary>
        /// Gets the parsed Gherkin document.
        /// </summary>
        public GherkinDocument GherkinDocument { get; }
        /// <summary>
        /// Gets the Gherkin dialect the feature file was parsed with.
        /// </summary>
        public GherkinDialect GherkinDialect { get; }
        
        /// <summary>
        /// May be null for a container that cannot be edited; then the source getters below return
        /// null.
        /// </summary>
        public ILocalTestCaseContainerUpdater? Updater { get; }
        public IKeywordParser KeywordParser { get; }

        /// <summary>
        /// Gets the local test cases (scenarios) from this feature file.
        /// </summary>
        public ILocalTestCase[] LocalTestCases { get; }
        /// <summary>
        /// Gets or sets the local requirements (from the discovery).
        /// </summary>
        public ILocalRequirement[]? LocalRequirements { get; set; }
        /// <summary>
        /// Gets or sets the tags that applies for the whole feature file.
        /// </summary>
        public ILocalTestCaseTag[]? Tags { get; set; }

        public object? SourceObject { get; set; }

        public FeatureFileLocalTestCaseContainer(GherkinDocument gherkinDocument, GherkinDialect gherkinDialect, ILocalTestCaseContainerUpdater? updater, IBddProject bddProject, ISourceFile sourceFile, IKeywordParser keywordParser, IEnumerable<ScenarioLocalTestCase> localTestCases)
        {
            GherkinDocument = gherkinDocument;
            GherkinDialect = gherkinDialect ?? throw new ArgumentNullException(nameof(gherkinDialect));
            Updater = updater;
            BddProject = bddProject ?? throw new ArgumentNullException(nameof(bddProject));
            SourceFile = sourceFile ?? throw new ArgumentNullException(nameof(sourceFile));
            KeywordParser = keywordParser;

            // A null sequence gives an empty array, so LocalTestCases is never null.
            LocalTestCases = localTestCases?.Cast<ILocalTestCase>().ToArray() ?? new ILocalTestCase[0];
            // A document without a feature leaves Name and Description null.
            Name = gherkinDocument.Feature?.Name;
            Description = gherkinDocument.Feature?.Description;
        }

        public virtual string? GetLocalTestCaseSource(ILocalTestCase localTestCase)
        {
            // Source text is only available when the updater is a FeatureFileUpdater; for any
            // other updater the result is null.
            return (Updater as FeatureFileUpdater)?.GetScenarioSource(localTestCase);
        }

        public virtual string? GetLocalTestCaseContainerSource()
        {
            return (Updater as FeatureFileUpdater)?.GetFeatureSource();
        }
    }
}
