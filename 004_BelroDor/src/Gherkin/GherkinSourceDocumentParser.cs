/*
 * Turns a Gherkin feature file on disk into a source document that holds its scenarios as local
 * test cases, its feature and rule requirements, and its tags. Parse creates one inner Gherkin
 * parser from the settings' default language on the first call and reuses it for later calls.
 * ParseInternal then reads the file, picks the dialect, and loads an editable copy of the file for
 * tag spans and the updater. Last, it builds the test cases and requirements. Protected virtual
 * factory methods let subclasses replace each piece. Gherkin parser errors come out as wrapper
 * exceptions, and missing or unreadable files become coded errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gherkin;
using Gherkin.Ast;
using BelroDor.Analyzing;
using BelroDor.IO;
using BelroDor.Parsing;
using BelroDor.Plugins;
using BelroDor.Synchronization;
using BelroDor.Utils;
using BelroDor.Utils.Code;

namespace BelroDor.Gherkin
{
    public class GherkinSourceDocumentParser : ISourceDocumentParser
    {
        /// <summary>
        /// Created once and kept, so the default language from the first call's settings applies to
        /// every later parse by this instance, even when later args carry other settings.
        /// </summary>
        BelroDorInnerGherkinParser _innerGherkinParser;
        protected readonly ITagServices _tagServices;

        public virtual string ServiceDescription => "Gherkin feature file parser";

        public GherkinSourceDocumentParser(ITagServices tagServices)
        {
            _tagServices = tagServices;
        }

        /// <summary>
        /// Matches only when the reference type is exactly "Gherkin", because string Equals here is
        /// ordinal and case-sensitive.
        /// </summary>
        public virtual bool CanProcess(SourceDocumentParserArgs args) => args.SourceReference.Type.Equals("Gherkin");

        void EnsureInnerParser(SourceDocumentParserArgs args)
        {
            if (_innerGherkinParser != null)
                return;

            // Only the default language is set here; a file's own language is resolved later
            // through the dialect provider.
            _innerGherkinParser = new BelroDorInnerGherkinParser(args.BelroDorSettings.DefaultDocumentLanguage);
        }

        public ISourceDocument Parse(SourceDocumentParserArgs args)
        {
            // Must run before ParseInternal, which uses _innerGherkinParser directly.
            EnsureInnerParser(args);

            try
            {
                return ParseInternal(args);
            }
            catch (ParserException ex)
            {
                // Only the Gherkin library's ParserException is wrapped; BelroDorException from
                // file access passes out unchanged.
                throw new BelroDorWrapperException(ex);
            }
        }

        ISourceDocument ParseInternal(SourceDocumentParserArgs args)
        {
            GherkinDocument gherkinDocument = ParseFeatureFile(_innerGherkinParser, args.Project.GetFullPath(args.SourceReference), args.CommandContext.FileSystem);

            // A document with no Feature, such as an empty file, gets the default dialect;
            // otherwise the feature's language and location select it.
            var gherkinDialect = gherkinDocument.Feature == null ? _innerGherkinParser.DialectProvider.DefaultDialect : _innerGherkinParser.DialectProvider.GetDialect(gherkinDocument.Feature.Language, gherkinDocument.Feature.Location);
            GherkinKeywordParser keywordParser = new GherkinKeywordParser(gherkinDialect);
            GherkinLocalTestCaseFormatter formatter = new GherkinLocalTestCaseFormatter(keywordParser);
            // Loaded from the path recorded in the parsed document, so tag spans point into the
            // same file the syntax tree came from.
            EditableCodeFile codeFile = EditableCodeFile.Load(gherkinDocument.GetSourceFilePath(), args.CommandContext.FileSystem);

            var featureFileUpdater = CreateUpdater(codeFile, formatter, args);
            // Feature tags are converted once and reused for the requirements; with no Feature the
            // array is empty.
            var featureTags = (gherkinDocument.Feature == null
                       ? new ILocalArtifactTag[] { }
                       : gherkinDocument.Feature.Tags.Select(t => CreateLocalTestCaseTag(t, codeFile, args))
                    ).ToArray();
            // Select is deferred, so a failure in CreateLocalTestCase for a scenario is raised
            // only when this sequence is enumerated, not here.
            var localTestCases = CreateLocalTestCases(gherkinDocument, codeFile, args);
            var localRequirements = GetLocalRequirements(gherkinDocument, featureTags, codeFile, args);
            // ToArray runs the GetLocalRequirements iterator at this point, so requirement errors
            // are raised inside Parse.
            return CreateSourceDocument(gherkinDocument, featureTags, gherkinDialect, featureFileUpdater, keywordParser, localTestCases, localRequirements.ToArray(), args);
        }

        protected virtual FeatureFileUpdater CreateUpdater(EditableCodeFile codeFile, GherkinLocalTestCaseFormatter formatter, SourceDocumentParserArgs args)
        {
            return new FeatureFileUpdater(codeFile, formatter, args.Configuration, args.Tracer);
        }

        protected virtual IEnumerable<ScenarioLocalTestCase> CreateLocalTestCases(GherkinDocument gherkinDocument, EditableCodeFile codeFile, SourceDocumentParserArgs args)
        {
            // Each scenario is paired with its enclosing rule, which may be null, as
            // CreateLocalTestCase allows.
            return gherkinDocument.Feature.GetScenariosWithRules().Select(sr => CreateLocalTestCase(gherkinDocument, sr.Scenario, sr.Rule, codeFile, args));
        }

        protected virtual FeatureFileSourceDocument CreateSourceDocument(GherkinDocument gherkinDocument, ILocalArtifactTag[] tags, GherkinDialect gherkinDialect, FeatureFileUpdater featureFileUpdater, GherkinKeywordParser keywordParser, IEnumerable<ScenarioLocalTestCase> localTestCases, ILocalRequirement[] localRequirements, SourceDocumentParserArgs args)
        {
            return new FeatureFileSourceDocument(gherkinDocument,
                gherkinDialect,
                featureFileUpdater,
                args.Project,
                args.SourceReference,
                keywordParser,
                localTestCases,
                localRequirements,
                tags, 
                gherkinDocument.Feature);
        }

        /// <summary>
        /// Yields the feature requirements first, then each rule's requirements in document order,
        /// and nothing for a file without a Feature.
        /// </summary>
        protected virtual IEnumerable<ILocalRequirement> GetLocalRequirements(GherkinDocument gherkinDocument, ILocalArtifactTag[] featureTags, EditableCodeFile codeFile, SourceDocumentParserArgs args)
        {
            if (gherkinDocument.Feature == null)
                yield break;

            var featureRequirementParser = new FeatureRequirementParser(args.TagServices);
            var featureRequirements = featureRequirementParser.GetLocalRequirements("Feature", gherkinDocument.Feature.Name, featureTags, args.SourceReference, gherkinDocument, args.CommandContext);
            foreach (var featureRequirement in featureRequirements)
                yield return featureRequirement;

            var ruleRequirementParser = new RuleRequirementParser(args.TagServices);
            var ruleRequirements = gherkinDocument.Feature.Children.OfType<Rule>().SelectMany(rule =>
            {
                // Rule tags come first and the feature tags follow, so a rule inherits the
                // feature's tags; for example, feature @a with rule @b gives [b, a].
                var ruleTags = rule.Tags.Select(t => CreateLocalTestCaseTag(t, codeFile, args)).Concat(featureTags).ToArray();
                return ruleRequirementParser.GetLocalRequirements("Rule", rule.Name, ruleTags, args.SourceReference, rule, args.CommandContext);
            });
            foreach (var ruleRequirement in ruleRequirements)
                yield return ruleRequirement;
        }

        class FeatureRequirementParser : LocalRequirementParserBase<GherkinDocument>
        {
            public FeatureRequirementParser(ITagServices tagServices) : base(tagServices)
            {
            }

            protected override ILocalRequirement CreateLocalRequirement(string name, ILocalArtifactTag[] tags, ResourceLink resourceLink, GherkinDocument gherkinDocument, RequirementSynchronizationSpecification requirementSynchronization)
            {
                var featureDescription = gherkinDocument.Feature.Description;
                // Returns the description text to keep and sets acceptanceCriteria when the
                // description supplies them; if it stays null, the fallback below applies.
                string scenarioDescription = GetAcceptanceCriteriaFromDescription(featureDescription, requirementSynchronization, out var acceptanceCriteria);

                // Fallback gives one criterion per rule, taken from the rule's name and
                // description; a feature with no rules gets an empty list.
                if (acceptanceCriteria == null)
                    acceptanceCriteria = new AcceptanceCriteriaList(gherkinDocument.Feature.Children.OfType<Rule>().Select(r => new AcceptanceCriterion(r.Name, r.Description)).ToArray());

                return new GenericLocalRequirement(name, scenarioDescription, tags, resourceLink, acceptanceCriteria, requirementSynchronization, gherkinDocument.Feature);
            }
        }

        class RuleRequirementParser : LocalRequirementParserBase<Rule>
        {
            public RuleRequirementParser(ITagServices tagServices) : base(tagServices)
            {
            }

            protected override ILocalRequirement CreateLocalRequirement(string name, ILocalArtifactTag[] tags, ResourceLink resourceLink, Rule rule, RequirementSynchronizationSpecification requirementSynchronization)
            {
                var ruleDescription = rule.Description;
                // Unlike the feature case, there is no fallback, so acceptanceCriteria may stay
                // null here.
                string scenarioDescription = GetAcceptanceCriteriaFromDescription(ruleDescription, requirementSynchronization, out var acceptanceCriteria);

                return new GenericLocalRequirement(name, scenarioDescription, tags, resourceLink, acceptanceCriteria, requirementSynchronization, rule);
            }
        }

        protected virtual ScenarioLocalTestCase CreateLocalTestCase(GherkinDocument gherkinDocument, Scenario scenario, Rule rule, EditableCodeFile codeFile, SourceDocumentParserArgs args)
        {
            try
            {
                // Tag order is feature, then rule, then scenario; for example, @F, @R and @S give
                // [F, R, S].
                var allTags = gherkinDocument.Feature.Tags
                    .Concat(rule?.Tags ?? Array.Empty<Tag>())
                    .Concat(scenario.Tags());
                var localTags = allTags.Select(t => CreateLocalTestCaseTag(t, codeFile, args)).ToArray();
                // The link is looked for in the combined tags, so link tags inherited from the
                // feature or rule are considered too.
                var localTestCaseTestCaseLink = _tagServices.GetTestCaseLinkFromTags(localTags);
                var localTestCase = new ScenarioLocalTestCase(scenario, gherkinDocument.Feature, localTestCaseTestCaseLink, localTags, rule);

                // A tool-wide setting that switches off tag evaluation on Examples blocks for
                // every test case from this parser.
                if (args.Configuration.ToolSettings.DisableScenarioOutlineExamplesBlockTagEvaluation)
                {
                    localTestCase.DisableExamplesBlockTagEvaluation = true;
                }

                return localTestCase;
            }
            catch (BelroDorException ex)
            {
                // Wraps any BelroDorException so that the error names the scenario that failed.
                // The original error is kept as the inner exception.
                throw new BelroDorException(ErrorCode.GherkinSourceDocumentParserUnableToProcessScenario, $"Unable to process scenario '{scenario.Name}'.", ex);
            }
        }

        protected virtual ILocalArtifactTag CreateLocalTestCaseTag(Tag tag, EditableCodeFile codeFile, SourceDocumentParserArgs args)
        {
            var span = new CodeSpan(
                    codeFile,
                    new CodePosition(tag.Location.Line - 1, tag.Location.Column - 1),
                    tag.Name.Length);
            // TrimStart strips every leading '@'. The bool result of TryParseTagName is ignored,
            // so the out values are passed on as set even when parsing fails.
            var sanitizedTagName = tag.Name.TrimStart('@');
            args.TagServices.TryParseTagName(sanitizedTagName, out var tagBaseName, out var tagValuePrefix, out var tagValue);
            return new GherkinLocalArtifactTag(tag, sanitizedTagName, span, tagBaseName, tagValuePrefix, tagValue);
        }

        internal static GherkinDocument ParseFeatureFile(BelroDorInnerGherkinParser gherkinParser, string featureFilePath, IFileSystem fileSystem)
        {
            GherkinDocument gherkinDocument;
            try
            {
                // FileShare.ReadWrite allows the open even while another handle has the file open
                // for writing; the stream is disposed once parsing ends.
                using (var fs = fileSystem.File.Open(featureFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    gherkinDocument = gherkinParser.Parse(fs, featureFilePath);
                }
            }
            catch (FileNotFoundException)
            {
                // This catch must come before IOException, because FileNotFoundException derives
                // from it and would otherwise be reported as a read error.
                throw new BelroDorException(ErrorCode.GherkinSourceDocumentParserUnableToFindFeatureFile, $"Unable to find feature file: {featureFilePath}");
            }
            catch (IOException ex)
            {
                // Any other I/O failure keeps the original exception as the inner exception.
                throw new BelroDorException(ErrorCode.GherkinSourceDocumentParserUnableToReadFeatureFile, $"Unable to read feature file: {featureFilePath}", ex);
            }

            return gherkinDocument;
        }
    }
}
