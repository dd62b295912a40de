/*
 * Links a parsed Gherkin feature file to the sync project as a source document, holding its AST,
 * dialect, keyword parser, local test cases, requirements and tags. Source-text lookups go through
 * the updater. They only work when the updater is a FeatureFileUpdater, because that type knows
 * how to cut scenario, rule and feature spans out of the file text. With any other updater, or
 * none, they return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gherkin;
using Gherkin.Ast;
using BelroDor.Configuration;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Utils.Code;
using Feature = Gherkin.Ast.Feature;

namespace BelroDor.Gherkin
{
    /// <summary>
    /// Represents the document that contains the test cases and requirements. It also provides the formatting of the generated test cases.
    /// </summary>
    public class FeatureFileSourceDocument : ISourceDocument
    {
        /// <summary>
        /// Project, source reference and dialect must be non-null. When the document has no
        /// Feature, Name falls back to an empty string while Description stays null. Missing
        /// requirement and tag arrays become empty arrays, so later code can enumerate them without
        /// null checks.
        /// </summary>
        public FeatureFileSourceDocument(GherkinDocument gherkinDocument, GherkinDialect gherkinDialect, ISourceDocumentUpdater updater, ISyncProject project, ISourceReference sourceReference, IKeywordParser keywordParser, IEnumerable<ScenarioLocalTestCase> localTestCases, ILocalRequirement[] localRequirements = null, ILocalArtifactTag[] tags = null, object sourceObject = null)
        {
            Project = project ?? throw new ArgumentNullException(nameof(project));
            SourceReference = sourceReference ?? throw new ArgumentNullException(nameof(sourceReference));
            Name = gherkinDocument.Feature?.Name ?? "";
            Description = gherkinDocument.Feature?.Description;
            GherkinDocument = gherkinDocument;
            GherkinDialect = gherkinDialect ?? throw new ArgumentNullException(nameof(gherkinDialect));
            Updater = updater;
            KeywordParser = keywordParser;
            // The scenario test cases are materialized once here, so the given sequence is
            // enumerated a single time.
            LocalTestCases = localTestCases.Cast<ILocalTestCase>().ToArray();
            LocalRequirements = localRequirements ?? Array.Empty<ILocalRequirement>();
            Tags = tags ?? Array.Empty<ILocalArtifactTag>();
            SourceObject = sourceObject;
        }

        /// <inheritdoc />
        public ISyncProject Project { get; }

        public ISourceReference SourceReference { get; }

        public string Name { get; }

        public string Description { get; }

        public GherkinDocument GherkinDocument { get; }

        public GherkinDialect GherkinDialect { get; }

        public ISourceDocumentUpdater Updater { get; }

        public IKeywordParser KeywordParser { get; }

        public ILocalTestCase[] LocalTestCases { get; }

        public ILocalRequirement[] LocalRequirements { get; }

        public ILocalArtifactTag[] Tags { get; }

        public object SourceObject { get; }

        /// <summary>
        /// Scenario test cases get their own text including Examples tables. A requirement backed
        /// by the Feature gets the whole file. A requirement backed by a Rule gets only the rule
        /// header and description, because scenarios are excluded. Any other artifact, or one
        /// without a source object, yields null.
        /// </summary>
        public virtual string GetLocalArtifactSource(ILocalArtifact localArtifact)
        {
            if (Updater is not FeatureFileUpdater featureFileUpdater)
                return null;

            if (localArtifact is ScenarioLocalTestCase scenarioLocalTestCase)
                return featureFileUpdater.GetScenarioSource(scenarioLocalTestCase);

            if (localArtifact is ILocalRequirement localRequirement && localRequirement.SourceObject != null)
            {
                if (localRequirement.SourceObject is Feature)
                    return featureFileUpdater.GetFeatureSource();
                if (localRequirement.SourceObject is Rule rule)
                    return featureFileUpdater.GetRuleSource(rule, false);
            }

            return null;
        }

        /// <summary>
        /// Returns the full feature file text when it can be read through a FeatureFileUpdater,
        /// otherwise null.
        /// </summary>
        public virtual string GetSource()
        {
            if (Updater is FeatureFileUpdater featureFileUpdater)
                return featureFileUpdater.GetFeatureSource();

            return null;
        }
    }
}
