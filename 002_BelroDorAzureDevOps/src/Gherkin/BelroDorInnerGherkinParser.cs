/*
 * Builds a Gherkin parser whose token matcher uses a dialect provider set up from a default
 * culture, and whose AST builder wraps the library's default nodes. The builder keeps one piece of
 * state across its callbacks: the block of the last Given, When or Then step. It resets that state
 * whenever a scenario or background is built, and uses it to place And and But steps in a block.
 * The resulting document carries the path it was read from.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Gherkin;
using Gherkin.Ast;
using BelroDor.AzureDevOps.SpecFlow;

namespace BelroDor.AzureDevOps.Gherkin
{
    /// <summary>
    /// Parses feature files with the keywords of the project's default feature language (a file's
    /// "# language:" line still wins). A scenario with examples becomes a ScenarioOutline, each step
    /// a SpecFlowStep that knows its Given/When/Then block, and the document keeps its file path.
    /// </summary>
    public class BelroDorInnerGherkinParser
    {
        public GherkinDialectProvider DialectProvider { get; }

        public BelroDorInnerGherkinParser(CultureInfo defaultLanguage)
        {
            // A null culture falls back to the "en" dialect; otherwise the provider receives the
            // culture's Name, such as "de-DE".
            DialectProvider = new SpecFlowGherkinDialectProvider(defaultLanguage?.Name ?? "en");
        }

        public GherkinDocument Parse(TextReader reader, string sourceFilePath)
        {
            // A new builder is created for each call, so the step-block state of one file never
            // carries into the next parse.
            return new Parser(new BelroDorAstBuilder(sourceFilePath)).Parse(new TokenScanner(reader), new TokenMatcher(DialectProvider));
        }

        private class BelroDorAstBuilder : AstBuilder<GherkinDocument>
        {
            private readonly string _sourceFilePath;
            /// <summary>
            /// Holds the block of the last Given, When or Then step; set to None each time a
            /// scenario or background node is built.
            /// </summary>
            private ScenarioBlock _lastBlock;

            public BelroDorAstBuilder(string sourceFilePath)
            {
                _sourceFilePath = sourceFilePath;
            }

            protected override GherkinDocument CreateGherkinDocument(Feature feature, Comment[] comments, AstNode node)
            {
                return new GherkinDocumentWithSourcePath(feature, comments, _sourceFilePath);
            }

            protected override Scenario CreateScenario(Tag[] tags, Location location, string keyword, string name, string description, Step[] steps, Examples[] examples, AstNode node)
            {
                // Resetting here means a step built after this scenario starts from None unless
                // its own keyword sets a block.
                _lastBlock = ScenarioBlock.None;
                // Any non-empty Examples array makes the scenario an outline; with null or no
                // examples the library's default scenario is built.
                return examples != null && examples.Length > 0
                    ? new ScenarioOutline(tags, location, keyword, name, description, steps, examples)
                    : base.CreateScenario(tags, location, keyword, name, description, steps, examples, node);
            }

            protected override Background CreateBackground(Location location, string keyword, string name, string description, Step[] steps, AstNode node)
            {
                _lastBlock = ScenarioBlock.None;
                return base.CreateBackground(location, keyword, name, description, steps, node);
            }

            /// <summary>
            /// And, But and "*" steps stay in the block of the step before them.
            /// </summary>
            protected override Step CreateStep(Location location, string keyword, string text, StepArgument argument, AstNode node)
            {
                // The dialect is the one matched on the step's own line, so a file's language
                // header decides which keyword lists are checked.
                var dialect = node.GetToken(TokenType.StepLine).MatchedGherkinDialect;
                if (!dialect.AndStepKeywords.Contains(keyword) && !dialect.ButStepKeywords.Contains(keyword))
                {
                    // The lists are checked in the order Given, When, Then, and a keyword found in
                    // none of them keeps the previous block. E.g. Given, And, When, But give the
                    // blocks Given, Given, When, When.
                    _lastBlock = dialect.GivenStepKeywords.Contains(keyword) ? ScenarioBlock.Given
                        : dialect.WhenStepKeywords.Contains(keyword) ? ScenarioBlock.When
                        : dialect.ThenStepKeywords.Contains(keyword) ? ScenarioBlock.Then
                        : _lastBlock;
                }
                // An And or But step that comes first after a reset gets None.
                return new SpecFlowStep(location, keyword, text, argument, _lastBlock);
            }
        }
    }
}
