/*
 * Parses Gherkin feature text from a stream or a string into a GherkinDocumentWithSourcePath,
 * using BelroDorAstBuilder, a TokenScanner over the text and a TokenMatcher over the dialect
 * provider. Some parse failures come only from comment lines the grammar rejects at that spot. In
 * that case the text is read again, the comment lines above each failing token are blanked, and
 * the text is parsed a second time. The blanked lines are then merged back into the document's
 * comments. If this recovery does not succeed, the original exception reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Gherkin;
using Gherkin.Ast;
using StreamReader = BelroDor.IO.StreamReader;

namespace BelroDor.Gherkin
{
    /// <summary>
    /// Wraps the Gherkin parser with the BelroDor AST builder. When parsing fails on comments the
    /// grammar does not accept at that spot, it sets those comments aside and parses again.
    /// </summary>
    public class BelroDorInnerGherkinParser
    {
        /// <summary>
        /// The token matcher built by this class reads each language's keywords from this provider.
        /// </summary>
        public IGherkinDialectProvider DialectProvider { get; }

        public BelroDorInnerGherkinParser(CultureInfo defaultCulture) : this(defaultCulture.Name)
        {
        }

        /// <param name="defaultCulture">The default language to use when the language header is missing.</param>
        public BelroDorInnerGherkinParser(string? defaultCulture = null) :
            this(new EnhancedGherkinDialectProvider(defaultCulture ?? "en-US"))
        {
        }

        public BelroDorInnerGherkinParser(IGherkinDialectProvider dialectProvider)
        {
            DialectProvider = dialectProvider;
        }

        public GherkinDocumentWithSourcePath Parse(Stream stream, string featureFilePath)
        {
            try
            {
                var featureFileReader = new StreamReader(stream);
                return ParseInternal(featureFileReader, featureFilePath);
            }
            catch (CompositeParserException ex)
            {
                // A bare throw keeps the original exception and its stack trace when recovery
                // reports false.
                if (HotfixFailedParsing(this, stream, featureFilePath, ex, out var result))
                {
                    return result;
                }
                throw;
            }
        }

        public GherkinDocumentWithSourcePath Parse(string featureFileContent, string featureFilePath)
        {
            try
            {
                var featureFileReader = new StringReader(featureFileContent);
                return ParseInternal(featureFileReader, featureFilePath);
            }
            catch (CompositeParserException ex)
            {
                if (HotfixFailedParsing(this, featureFileContent, featureFilePath, ex, out var result))
                {
                    return result;
                }
                throw;
            }
        }

        private GherkinDocumentWithSourcePath ParseInternal(TextReader fileReader, string featureFilePath)
        {
            // Each call gets a new builder, scanner and matcher from the virtual factories below,
            // so a subclass can replace any one of them.
            return new global::Gherkin.Parser<GherkinDocumentWithSourcePath>(CreateAstBuilder(featureFilePath)).Parse(CreateTokenScanner(fileReader), CreateTokenMatcher());
        }

        protected virtual ITokenScanner CreateTokenScanner(TextReader featureFileReader)
        {
            return new TokenScanner(featureFileReader);
        }

        protected virtual ITokenMatcher CreateTokenMatcher()
        {
            return new TokenMatcher(DialectProvider);
        }

        protected virtual IAstBuilder<GherkinDocumentWithSourcePath> CreateAstBuilder(string sourceFilePath)
        {
            return new BelroDorAstBuilder(sourceFilePath);
        }

        public static bool HotfixFailedParsing(BelroDorInnerGherkinParser parser, Stream stream, string featureFilePath, CompositeParserException ex,
            out GherkinDocumentWithSourcePath result)
        {
            return HotfixFailedParsing(parser,
                () => {
                    // The first parse has already read the stream, so it is rewound to the start
                    // before the text is read again; this needs a seekable stream.
                    stream.Seek(0, SeekOrigin.Begin);
                    using var reader = new StreamReader(stream);
                    return reader.ReadToEnd();
                },
                featureFilePath,
                ex,
                out result);
        }

        public static bool HotfixFailedParsing(BelroDorInnerGherkinParser parser, string fileContent, string featureFilePath, CompositeParserException ex,
            out GherkinDocumentWithSourcePath result)
        {
            return HotfixFailedParsing(parser, () => fileContent, featureFilePath, ex, out result);
        }

        private static bool HotfixFailedParsing(BelroDorInnerGherkinParser parser,
            Func<string> fileContentProvider, string featureFilePath, CompositeParserException ex,
            out GherkinDocumentWithSourcePath result)
        {
            result = null!;

            // Only errors that expected a "#Comment" token qualify. If any other kind of error is
            // present, the counts differ and recovery stops.
            var unexpectedTokenExceptions = ex.Errors.OfType<UnexpectedTokenException>().Where(e => e.ExpectedTokenTypes.Contains("#Comment")).ToArray();
            if (unexpectedTokenExceptions.Length != ex.Errors.Count())
            {
                return false;
            }

            bool IsComment(string line) => Regex.IsMatch(line, @"^\s*#");

            var lines = Regex.Split(fileContentProvider(), @"\r?\n");

            var comments = new List<Comment>();
            foreach (var unexpectedTokenException in unexpectedTokenExceptions)
            {
                // Token lines are 1-based, so curLine starts on the line just above the failing
                // token, and lines[curLine - 1] holds that line.
                var lineNo = unexpectedTokenException.ReceivedToken.Location.Line;
                var curLine = lineNo - 1;
                var lineHasComments = false;

                while (curLine >= 1)
                {
                    var line = lines[curLine - 1];

                    if (!string.IsNullOrEmpty(line))
                    {
                        if (IsComment(line))
                        {
                            // The line is blanked rather than removed, so every later line keeps
                            // its number and locations from the second parse still match the file.
                            lines[curLine - 1] = "";
                            comments.Add(new Comment(new Location(curLine, 0), line));
                            lineHasComments = true;
                        }
                        else
                        {
                            if (lineHasComments)
                            {
                                break;
                            }
                            else
                            {
                                // The nearest non-empty line above the token is not a comment, so
                                // there is nothing to move and recovery fails.
                                return false;
                            }
                        }
                    }

                    curLine--;
                }
            }

            try
            {
                var featureFileReader = new StringReader(string.Join(Environment.NewLine, lines));
                var document = parser.ParseInternal(featureFileReader, featureFilePath);
                // Moved comments and the comments the parser kept are sorted by line, so they are
                // listed in file order.
                result = new GherkinDocumentWithSourcePath(document.Feature, comments.Concat(document.Comments).OrderBy(c => c.Location.Line).ToArray(), featureFilePath);
                return true;
            }
            catch (Exception)
            {
                // do nothing
            }

            // The second parse failed, so the caller rethrows the first exception.
            return false;
        }
    }
}
