/*
 * Reads a Gherkin feature file from disk and builds a FeatureFileLocalTestCaseContainer holding
 * one ScenarioLocalTestCase per scenario, including scenarios nested in rules. The inner Gherkin
 * parser is created on the first Parse and reused afterwards, so the default feature language of
 * that first call's settings applies to every later call on this instance. The dialect is taken
 * from the feature's language, and the keyword parser, formatter and file updater built from it
 * are handed to the container. Gherkin syntax errors and file errors reach callers as BelroDor
 * exceptions.
 */
using System;
using System.IO;
using System.Linq;
using Gherkin;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Projects;

namespace BelroDor.AzureDevOps.Gherkin
{
    public class GherkinLocalTestCaseContainerParser : ILocalTestCaseContainerParser
    {
        public string ServiceDescription => "Gherkin feature file parser";

        private BelroDorInnerGherkinParser _innerGherkinParser;
        private readonly TagServices _tagServices;

        public GherkinLocalTestCaseContainerParser(TagServices tagServices)
        {
            _tagServices = tagServices;
        }

        public bool CanProcess(LocalTestCaseContainerParseArgs args)
        {
            // string.Equals(string) compares ordinally, so the type name must match exactly, case
            // included.
            return args.SourceFile.Type.Equals("Gherkin");
        }

        private void EnsureInnerParser(LocalTestCaseContainerParseArgs args)
        {
            if (_innerGherkinParser != null)
            {
                // Later calls keep the first parser even if their settings name another default
                // language.
                return;
            }

            _innerGherkinParser = new BelroDorInnerGherkinParser(args.SyncSettings.DefaultFeatureLanguage);
        }

        public ILocalTestCaseContainer Parse(LocalTestCaseContainerParseArgs args)
        {
            EnsureInnerParser(args);

            try
            {
                return ParseInternal(args);
            }
            catch (ParserException e)
            {
                // Only ParserException is wrapped here; missing or unreadable files already arrive
                // as BelroDorException from ParseFeatureFile.
                throw new Utils.BelroDorWrapperException(e);
            }
        }

        private ILocalTestCaseContainer ParseInternal(LocalTestCaseContainerParseArgs args)
        {
            GherkinDocument gherkinDocument = ParseFeatureFile(_innerGherkinParser, args.BddProject.GetFullPath(args.SourceFile));
            // A document without a feature falls back to the parser's default dialect.
            GherkinDialect dialect = gherkinDocument.Feature == null ? _innerGherkinParser.DialectProvider.DefaultDialect : _innerGherkinParser.DialectProvider.GetDialect(gherkinDocument.Feature.Language, null);
            BelroDor.AzureDevOps.Gherkin.GherkinKeywordParser gherkinKeywordParser = new BelroDor.AzureDevOps.Gherkin.GherkinKeywordParser(dialect);
            GherkinLocalTestCaseFormatter localTestCaseFormatter = new GherkinLocalTestCaseFormatter(gherkinKeywordParser);
            FeatureFileUpdater featureFileUpdater = new FeatureFileUpdater(gherkinDocument, localTestCaseFormatter, args.Tracer);

            var scenarioLocalTestCases = gherkinDocument.Feature.GetScenariosWithRules().Select(sr => CreateLocalTestCase(gherkinDocument, sr.Scenario, sr.Rule));

            var containerLocalTestCases = new FeatureFileLocalTestCaseContainer(gherkinDocument, dialect, featureFileUpdater, args.BddProject, args.SourceFile, gherkinKeywordParser, scenarioLocalTestCases);
            return containerLocalTestCases;
        }

        private ScenarioLocalTestCase CreateLocalTestCase(GherkinDocument gherkinDocument,
            Scenario scenario, Rule rule)
        {
            try
            {
                // Tags are gathered feature first, then rule, then scenario, with duplicates kept;
                // a scenario outside any rule adds an empty rule tag list.
                var ruleTags = rule == null ? Array.Empty<Tag>() : rule.Tags;
                var localTestCaseTags = gherkinDocument.Feature.Tags.Concat(ruleTags)
                    .Concat(scenario.Tags())
                    .Select(t => (ILocalTestCaseTag)new GherkinLocalTestCaseTag(t)).ToArray();
                // The link lookup sees the feature and rule tags as well as the scenario's own.
                var localTaskCaseLink = _tagServices.GetTestCaseLinkFromTags(localTestCaseTags);
                return new ScenarioLocalTestCase(scenario, gherkinDocument.Feature, localTaskCaseLink, localTestCaseTags, rule);
            }
            catch (Utils.BelroDorException ex)
            {
                // The scenario name is added to the message and the original exception kept as
                // inner exception, so the failing scenario in a file with many can be found.
                throw new Utils.BelroDorException($"Unable to process scenario '{scenario.Name}'.", ex);
            }
        }

        internal static GherkinDocument ParseFeatureFile(BelroDorInnerGherkinParser gherkinParser, string featureFilePath)
        {
            GherkinDocument gherkinDocument;
            try
            {
                // FileShare.ReadWrite lets the file be read while another process holds it open
                // for writing.
                using (FileStream stream = new FileStream(featureFilePath, FileMode.Open,
                           FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        gherkinDocument = gherkinParser.Parse(streamReader, featureFilePath);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                throw new Utils.BelroDorException($"Unable to find feature file: {featureFilePath}");
            }
            catch (IOException ex)
            {
                throw new Utils.BelroDorException($"Unable to read feature file: {featureFilePath}", ex);
            }

            return gherkinDocument;
        }
    }
}
