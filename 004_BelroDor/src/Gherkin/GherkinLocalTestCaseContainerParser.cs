/*
 * Turns a Gherkin feature file into a local test case container holding one test case per
 * scenario, the feature's tags and the requirements taken from the feature and its rules. Parse
 * creates the inner Gherkin parser on first use, reads and parses the file, and picks the dialect
 * from the feature's language. It then builds a keyword parser, a formatter and an updater over an
 * editable copy of the file. Tags carry their source spans so they can be edited in place. The
 * protected virtual factory methods let a subclass change how each part is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gherkin;
using Gherkin.Ast;
using BelroDor.Analyzing;
using BelroDor.Parsing;
using BelroDor.Plugins;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Utils.Code;
using BelroDor.Utils.FileSystem;

namespace BelroDor.Gherkin
{
    /// <summary>
    /// Both the test cases and the requirements get their tags from CreateLocalTestCaseTag, so
    /// every tag keeps a span into the same loaded code file.
    /// </summary>
    public class GherkinLocalTestCaseContainerParser : ILocalTestCaseContainerParser, IService<LocalTestCaseContainerParseArgs>
    {
        /// <summary>
        /// Null until the first Parse call, then reused by every later call on this instance.
        /// </summary>
        private BelroDorInnerGherkinParser? _innerGherkinParser;
        protected readonly ITagServices _tagServices;
        public virtual string ServiceDescription => "Gherkin feature file parser";

        public GherkinLocalTestCaseContainerParser(ITagServices tagServices)
        {
            _tagServices = tagServices;
        }

        /// <summary>
        /// The match is exact and case-sensitive, so a type such as "gherkin" is not accepted.
        /// </summary>
        public virtual bool CanProcess(LocalTestCaseContainerParseArgs args) =>
            args.SourceFile.Type.Equals("Gherkin");

        /// <summary>
        /// The parser is built from the default feature language of the first call's settings.
        /// Later calls with a different default language still reuse that first parser.
        /// </summary>
        private void EnsureInnerParser(LocalTestCaseContainerParseArgs args)
        {
            if (_innerGherkinParser != null)
                return;

            _innerGherkinParser = new BelroDorInnerGherkinParser(args.SyncSettings.DefaultFeatureLanguage);
        }

        public ILocalTestCaseContainer Parse(LocalTestCaseContainerParseArgs args)
        {
            // This must run before ParseInternal, which dereferences the field with the
            // null-forgiving operator.
            EnsureInnerParser(args);

            try
            {
                return ParseInternal(args);
            }
            catch (ParserException ex)
            {
                // Only Gherkin syntax errors are wrapped. BelroDorExceptions and other failures
                // pass through unchanged.
                throw new BelroDorWrapperException(ex);
            }
        }

        ILocalTestCaseContainer ParseInternal(LocalTestCaseContainerParseArgs args)
        {
            var gherkinDocument = ParseFeatureFile(_innerGherkinParser!, args.BddProject.GetFullPath(args.SourceFile));
            // A file with no Feature, for example an empty one, falls back to the default dialect.
            // Otherwise the dialect comes from the feature's language.
            var gherkinDialect = gherkinDocument.Feature == null
                ? _innerGherkinParser!.DialectProvider.DefaultDialect
                : _innerGherkinParser!.DialectProvider.GetDialect(gherkinDocument.Feature.Language, null);
            // The dialect's keywords feed the formatter used by the updater and the container, so
            // generated text matches the file's language.
            var keywordParser = new GherkinKeywordParser(gherkinDialect);

            // The code file is loaded from the path recorded on the parsed document, and the tag
            // spans below point into it.
            var codeFile = EditableCodeFile.Load(gherkinDocument.GetSourceFilePath());

            var featureFileUpdater = CreateUpdater(codeFile, new GherkinLocalTestCaseFormatter(keywordParser), args);
            // With no Feature the container gets an empty tag array rather than null.
            var featureTags = gherkinDocument.Feature?.Tags
                .Select(t => CreateLocalTestCaseTag(t, codeFile, args)).ToArray() ?? Array.Empty<ILocalTestCaseTag>();
            // The returned sequence is deferred, so each scenario is turned into a test case only
            // when the sequence is enumerated, not at this point.
            var localTestCases = CreateLocalTestCases(gherkinDocument, codeFile, args);
            var localRequirements = GetLocalRequirements(gherkinDocument, featureTags, codeFile, args);

            return CreateContainer(gherkinDocument, gherkinDialect, featureFileUpdater, keywordParser, localTestCases,
                    args).With(c =>
                {
                    c.Tags = featureTags;
                    c.SourceObject = gherkinDocument.Feature;
                    // ToArray forces the lazy GetLocalRequirements iterator here, so requirement
                    // errors surface during Parse.
                    c.LocalRequirements = localRequirements.ToArray();
                });
        }

        protected virtual FeatureFileUpdater CreateUpdater(EditableCodeFile codeFile,
            GherkinLocalTestCaseFormatter formatter, LocalTestCaseContainerParseArgs args)
        {
            return new FeatureFileUpdater(codeFile, formatter, args.Configuration, args.Tracer);
        }

        protected virtual IEnumerable<ScenarioLocalTestCase> CreateLocalTestCases(GherkinDocument gherkinDocument,
            EditableCodeFile codeFile, LocalTestCaseContainerParseArgs args)
        {
            // Each scenario comes paired with the Rule that contains it, or null, so that rule
            // tags can be inherited.
            return gherkinDocument.Feature.GetScenariosWithRules().Select(sr =>
                {
                    var ltc = CreateLocalTestCase(gherkinDocument, sr.Scenario, sr.Rule, codeFile, args);
                    return ltc;
                }
            );
        }

        protected virtual FeatureFileLocalTestCaseContainer CreateContainer(GherkinDocument gherkinDocument,
            GherkinDialect gherkinDialect, FeatureFileUpdater featureFileUpdater, GherkinKeywordParser keywordParser,
            IEnumerable<ScenarioLocalTestCase> localTestCases, LocalTestCaseContainerParseArgs args)
        {
            return new FeatureFileLocalTestCaseContainer(gherkinDocument, gherkinDialect, featureFileUpdater,
                args.BddProject, args.SourceFile, keywordParser, localTestCases);
        }

        /// <summary>
        /// Yields the feature-level requirement results first, then those of each Rule child in
        /// document order. A document without a Feature yields nothing.
        /// </summary>
        protected virtual IEnumerable<ILocalRequirement> GetLocalRequirements(GherkinDocument gherkinDocument,
            ILocalTestCaseTag[] featureTags, EditableCodeFile codeFile, LocalTestCaseContainerParseArgs args)
        {
            if (gherkinDocument.Feature == null)
                yield break;

            var featureRequirementParser = new FeatureRequirementParser(args.TagServices);
            var featureLocalReqs = featureRequirementParser.GetLocalRequirements("TestCaseContainer",
                gherkinDocument.Feature.Name, featureTags, args.SourceFile, gherkinDocument,
                args.SynchronizationContext);
            foreach (var featureLocalReq in featureLocalReqs) yield return featureLocalReq;

            var ruleRequirementParser = new RuleRequirementParser(args.TagServices);
            var ruleLocalRequirements = gherkinDocument.Feature.Children.OfType<Rule>().SelectMany(rule
                =>
            {
                // Rule tags come first and the feature tags are appended, so each rule requirement
                // also sees tags inherited from the feature.
                var ruleTags = rule.Tags.Select(t => CreateLocalTestCaseTag(t, codeFile, args))
                    .Concat(featureTags).ToArray();
                return ruleRequirementParser.GetLocalRequirements("Rule", rule.Name, ruleTags, args.SourceFile,
                    rule, args.SynchronizationContext);
            });
            foreach (var ruleLocalReq in ruleLocalRequirements) yield return ruleLocalReq;
        }

        protected virtual ScenarioLocalTestCase CreateLocalTestCase(GherkinDocument gherkinDocument,
            Scenario scenario, Rule? rule, EditableCodeFile codeFile, LocalTestCaseContainerParseArgs args)
        {
            try
            {
                // Tags are gathered in the order feature, rule (when present), scenario, and the
                // test case link is looked up in that combined list.
                var tags = gherkinDocument.Feature!.Tags
                    .Concat(rule == null ? Array.Empty<global::Gherkin.Ast.Tag>() : rule.Tags)
                    .Concat(scenario.Tags())
                    .Select(t => CreateLocalTestCaseTag(t, codeFile, args)).ToArray();
                var testCaseLinkTag = _tagServices.GetTestCaseLinkFromTags(tags);
                var localTestCase =
                    new ScenarioLocalTestCase(scenario, gherkinDocument.Feature, testCaseLinkTag, tags, rule);
                // Setting the flag from configuration stops examples-block tags of scenario
                // outlines from being evaluated for this test case.
                if (args.Configuration.ToolSettings.DisableScenarioOutlineExamplesBlockTagEvaluation)
                {
                    localTestCase.DisableExamplesBlockTagEvaluation = true;
                }

                return localTestCase;
            }
            catch (BelroDorException ex)
            {
                // This adds the scenario name to tag or link errors. Exceptions that are not
                // BelroDorExceptions propagate unwrapped.
                throw new BelroDorException(ErrorCode.GherkinLocalTestCaseContainerParserUnableToProcessScenario,
                    "Unable to process scenario '" + scenario.Name + "'.", ex);
            }
        }

        protected virtual ILocalTestCaseTag CreateLocalTestCaseTag(Tag tag, EditableCodeFile codeFile,
            LocalTestCaseContainerParseArgs args)
        {
            var codeSpan = new CodeSpan(codeFile,
                new CodePosition(tag.Location.Line - 1, tag.Location.Column - 1),
                tag.Name.Length);

            var name = tag.Name.TrimStart('@');
            // The boolean result is ignored: the tag is created either way, with whatever key,
            // value and mode the out parameters hold.
            args.TagServices.TryParseTagName(name, out var tagKey, out var tagValue, out var tagMode);
            return new GherkinLocalTestCaseTag(tag, name, codeSpan, tagKey, tagValue, tagMode);
        }

        internal static GherkinDocument ParseFeatureFile(BelroDorInnerGherkinParser gherkinParser,
            string featureFilePath)
        {
            try
            {
                // FileShare.ReadWrite allows the file to be read while another process has it open
                // for writing.
                using (var fileStream = new FileStream(featureFilePath, FileMode.Open, FileAccess.Read,
                           FileShare.ReadWrite))
                {
                    return gherkinParser.Parse(fileStream, featureFilePath);
                }
            }
            catch (FileNotFoundException)
            {
                throw new BelroDorException(ErrorCode.GherkinLocalTestCaseContainerParserUnableToFindFeatureFile,
                    "Unable to find feature file: " + featureFilePath);
            }
            catch (IOException ex)
            {
                throw new BelroDorException(ErrorCode.GherkinLocalTestCaseContainerParserUnableToReadFeatureFile,
                    "Unable to read feature file: " + featureFilePath, ex);
            }
        }

        private class FeatureRequirementParser : LocalRequirementParserBase<GherkinDocument>
        {
            public FeatureRequirementParser(ITagServices tagServices) : base(tagServices)
            {
            }

            /// <summary>
            /// The description is split by GetAcceptanceCriteriaFromDescription, and the text it
            /// returns becomes the requirement description.
            /// </summary>
            protected override ILocalRequirement CreateLocalRequirement(string name, ILocalTestCaseTag[] tags,
                ArtifactLink artifactLink, GherkinDocument gherkinDocument,
                RequirementSynchronizationSpecification requirementSynchronization)
            {
                var description =
                    GetAcceptanceCriteriaFromDescription(gherkinDocument.Feature!.Description,
                        requirementSynchronization, out var acceptanceCriteria);
                // When the description yields no acceptance criteria, each Rule of the feature
                // becomes one criterion built from its name and description.
                if (acceptanceCriteria == null)
                {
                    acceptanceCriteria =
                        new AcceptanceCriteriaList(gherkinDocument.Feature.Children.OfType<Rule>().Select(r =>
                            new AcceptanceCriteriaList.AcceptanceCriterion(r.Name,
                                r.Description)).ToArray());
                }

                return new GenericLocalRequirement(name, description, tags, artifactLink,
                    acceptanceCriteria, requirementSynchronization, gherkinDocument.Feature);
            }
        }

        private class RuleRequirementParser : LocalRequirementParserBase<Rule>
        {
            public RuleRequirementParser(ITagServices tagServices) : base(tagServices)
            {
            }

            protected override ILocalRequirement CreateLocalRequirement(string name, ILocalTestCaseTag[] tags,
                ArtifactLink artifactLink, Rule rule, RequirementSynchronizationSpecification requirementSynchronization)
            {
                // Unlike the feature case there is no fallback, so the acceptance criteria stay
                // null if the rule description has none.
                var description =
                    GetAcceptanceCriteriaFromDescription(rule.Description, requirementSynchronization,
                        out var acceptanceCriteria);

                return new GenericLocalRequirement(name, description, tags, artifactLink,
                    acceptanceCriteria, requirementSynchronization, rule);
            }
        }
    }
}
