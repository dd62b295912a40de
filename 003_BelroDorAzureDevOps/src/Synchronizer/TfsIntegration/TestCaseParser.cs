/*
 * Turns test case titles and HTML step fields into keyword-prefixed titles and parsed steps with
 * optional table and doc-string arguments. Each step part is unwrapped, stripped of its first HTML
 * table, and reduced to plain lines. The first line then becomes the step title and the remaining
 * lines the doc string, which may itself be read as a pipe-delimited table. Keywords are resolved
 * through the supplied IKeywordParser, and a part without a recognised step keyword is kept but
 * marked invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class TestCaseParser
    {
        /// <summary>
        /// Text before the first colon survives only if it is a listed outline keyword (when
        /// hasParamValues) or scenario keyword (otherwise), else the primary keyword replaces it
        /// and that prefix is lost. For example, "Setup: log in" with no match gives "&lt;primary
        /// keyword&gt;: log in".
        /// </summary>
        public string ParseTitle(string title, bool hasParamValues, IKeywordParser keywordParser)
        {
            int dividerPos = title.IndexOf(':');
            string titlePart;
            string keywordPart = null;
            if (dividerPos < 0)
            {
                titlePart = title.Trim();
            }
            else
            {
                titlePart = title.Substring(dividerPos + 1).Trim();
                keywordPart = title.Substring(0, dividerPos).Trim();
            }
            if (keywordPart != null)
            {
                if (hasParamValues && !keywordParser.GetScenarioOutlineKeywords().Contains(keywordPart))
                    keywordPart = null;
                if (!hasParamValues && !keywordParser.GetScenarioKeywords().Contains(keywordPart))
                    keywordPart = null;
            }

            if (keywordPart == null)
                keywordPart = hasParamValues ? keywordParser.GetPrimaryScenarioOutlineKeyword() : keywordParser.GetPrimaryScenarioKeyword();

            return keywordPart + ": " + titlePart;
        }

        /// <summary>
        /// Yields the action part before the expected-result part; ParseHtmlStepPart returns null
        /// for a part that cleans up to blank, so the sequence can contain null entries.
        /// </summary>
        public static IEnumerable<TestStepSourceData> ParseStep(TestStepData testStepData, IKeywordParser keywordParser)
        {
            if (testStepData.HtmlTitle.ContainsValue)
                yield return ParseHtmlStepPart(keywordParser, testStepData.HtmlTitle, false);
            if (testStepData.HtmlExpectedResult.ContainsValue)
                yield return ParseHtmlStepPart(keywordParser, testStepData.HtmlExpectedResult, true);
        }

        private static TestStepSourceData ParseHtmlStepPart(IKeywordParser keywordParser, HtmlString htmlText, bool isExpectedResult)
        {
            var result = new TestStepSourceData { IsExpectedResult = isExpectedResult };

            string htmlContent = htmlText.Value;

            // remove div wrapper
            var divTagRe = new Regex("^<div>(?<content>.*)</div>$", RegexOptions.IgnoreCase);
            // Only a wrapper spanning the whole string is removed, and without Singleline the
            // pattern cannot cross a line break; inner divs are stripped later by CleanupString
            // anyway.
            htmlContent = divTagRe.Replace(htmlContent, (Match match) => { return match.Groups["content"].Value; });

            // parse html tables
            string[][] table;
            string remainingText;
            // Only the first HTML table is extracted; the rest of the text continues through
            // cleanup.
            if (ParseHtmlTable(htmlContent, out table, out remainingText))
            {
                result.TableArgument = table;
                htmlContent = remainingText;
            }

            string stepContent = CleanupString(htmlContent).TrimStart();
            if (string.IsNullOrWhiteSpace(stepContent))
                return null;

            // Splits the cleaned text into lines: the first is the step title and all the others
            // are joined into the doc string.
            var lineBreakRe = new Regex("\r?\n");
            string[] lines = lineBreakRe.Split(stepContent);
            string stepTitle = lines[0];
            string docString = string.Join(Environment.NewLine, lines.Skip(1));

            // parse PlainText tables
            string[][] pltextTable;
            // A plain-text table replaces any HTML table found earlier, and clearing the doc
            // string drops every non-table line that came with it.
            if (ParsePlainTextTable(docString, out pltextTable))
            {
                result.TableArgument = pltextTable;
                docString = "";
            }

            // Checked after table parsing, so a part whose title line is blank returns null even
            // when it carried a table.
            if (string.IsNullOrWhiteSpace(stepTitle))
                return null;

            string keyword = keywordParser.ParseStepKeyword(stepTitle, out string text);
            text = VstsCompatibility.UndoAddWhitespacesWhenParameterIsAtTheBeginningOfStepText(text);
            result.Text = text;

            // An unrecognised keyword still yields a result with text set, flagged through
            // IsInvalid instead of discarded.
            if (keyword != null)
                result.Keyword = keyword;
            else
                result.IsInvalid = true;

            if (docString.Length > 0)
            {
                docString = VstsCompatibility.UndoAddWhitespacesWhenParameterIsAtTheBeginningOfStepText(docString);
                result.DocStringArgument = docString;
            }

            return result;
        }

        private static bool ParsePlainTextTable(string tableText, out string[][] table)
        {
            // Multiline makes ^ and $ apply per line, so one line that starts and ends with a pipe
            // is enough to treat the whole text as a table.
            if (!Regex.IsMatch(tableText, @"^\s*\|.*\|\s*$", RegexOptions.Multiline))
            {
                table = null;
                return false;
            }

            var rowRe = new Regex(@"\|(?<row>.*?)\r?\n", RegexOptions.IgnoreCase);
            var cellRe = new Regex(@"(?<cell>[^\|]*)\|", RegexOptions.IgnoreCase);

            // The appended newline lets the last row match the row pattern, which needs a line
            // ending. For example, "| a | b |" gives row text " a | b |" and cells "a" and "b".
            table = ParseTable(tableText + Environment.NewLine, rowRe, cellRe);
            return table != null;
        }

        private static bool ParseHtmlTable(string text, out string[][] table, out string remainingText)
        {
            // The lazy match takes the first table only, and without Singleline it cannot span a
            // line break.
            var tablesRe = new Regex("<table.*?>.*?</table>", RegexOptions.IgnoreCase);
            Match match = tablesRe.Match(text);
            if (!match.Success)
            {
                table = null;
                remainingText = text;
                return false;
            }

            remainingText = text.Remove(match.Index, match.Length);
            var rowRe = new Regex(@"<tr.*?>(?<row>.*?)</tr>", RegexOptions.IgnoreCase);
            // Header and data cells are treated alike, and each cell is passed through
            // CleanupString.
            var cellRe = new Regex(@"(<th.*?>(?<cell>.*?)</th>|<td.*?>(?<cell>.*?)</td>)", RegexOptions.IgnoreCase);
            table = ParseTable(match.Value, rowRe, cellRe);
            return table != null;
        }

        /// <summary>
        /// Returns null when no rows match. Short rows are padded with empty strings to the widest
        /// row, so rows of 2 and 3 cells become 3 and 3.
        /// </summary>
        private static string[][] ParseTable(string tableText, Regex rowRe, Regex cellRe)
        {
            List<List<string>> rows = new List<List<string>>();
            foreach (Match rowMatch in rowRe.Matches(tableText))
            {
                var rowText = rowMatch.Groups["row"].Value;
                var row = cellRe.Matches(rowText).OfType<Match>().Select(m => CleanupString(m.Groups["cell"].Value)).ToList();
                rows.Add(row);
            }
            if (rows.Count == 0)
                return null;
            
            var columnCount = rows.Max(r => r.Count);
            foreach (var row in rows.Where(r => r.Count < columnCount))
            {
                while (row.Count < columnCount)
                    row.Add(String.Empty);
            }

            return rows.Select(r => r.ToArray()).ToArray();
        }

        /// <summary>
        /// Converts Html to plain text strings, removing div tags, replacing &nbsp; with spaces and br elements with new lines
        /// </summary>
        private static string CleanupString(string text)
        {
            // Order matters: &nbsp; is replaced first, span, b, i and div tags are stripped next,
            // and only then are p, pre and br turned into line breaks.
            return ConvertToMultilineString(
                RemoveDivs(
                RemoveSpans(
                RemoveNbsp(
                    text))))
                .Trim();
        }

        private static string RemoveNbsp(string text)
        {
            var nbspRe = new Regex("&nbsp;", RegexOptions.IgnoreCase);
            return nbspRe.Replace(text, " ");
        }

        private static string RemoveSpans(string text)
        {
            var spanRe = new Regex(@"<\/?span.*?>", RegexOptions.IgnoreCase);
            text = spanRe.Replace(text, "");
            var boldRe = new Regex(@"<\/?b>", RegexOptions.IgnoreCase);
            text = boldRe.Replace(text, "");
            var italRe = new Regex(@"<\/?i>", RegexOptions.IgnoreCase);
            text = italRe.Replace(text, "");
            return text;
        }

        private static string RemoveDivs(string text)
        {
            var divRe = new Regex(@"<\/?div.*?>", RegexOptions.IgnoreCase);
            return divRe.Replace(text, "");
        }

        private static string ReplaceBRs(string text)
        {
            var brRe = new Regex(@"<br\s*\/?>", RegexOptions.IgnoreCase);
            return brRe.Replace(text, Environment.NewLine);
        }

        private static string ConvertToMultilineString(string text)
        {
            // Self-closing paragraphs are replaced first so the paired-paragraph pattern cannot
            // treat them as opening tags.
            var standaloneParaRe = new Regex(@"<p\s*\/>", RegexOptions.IgnoreCase);
            text = standaloneParaRe.Replace(text, Environment.NewLine);

            var paraRe = new Regex(@"<p.*?>(?<line>.*?)</p>", RegexOptions.IgnoreCase);
            text = paraRe.Replace(text, (Match match) => { return match.Groups["line"].Value + Environment.NewLine; });

            // Any opening p tag left without a closing tag becomes a bare line break.
            var standaloneBRRe = new Regex(@"<p\s*>", RegexOptions.IgnoreCase);
            text = standaloneBRRe.Replace(text, Environment.NewLine);

            // The lookbehind inserts a line break before a pre tag only when none precedes it, and
            // normalises the tag to plain <pre> for the next step.
            var preRePre = new Regex(@"(?<!\n)<pre.*?>", RegexOptions.IgnoreCase);
            text = preRePre.Replace(text, Environment.NewLine + "<pre>");

            // Singleline lets preformatted content span several lines.
            var preRe = new Regex(@"<pre.*?>(?<line>.*?)</pre>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = preRe.Replace(text, (Match match) => { return match.Groups["line"].Value + Environment.NewLine; });

            // Line-break tags are converted last, after paragraph and preformatted blocks are
            // unwrapped.
            text = ReplaceBRs(text);

            return text;
        }

        /// <summary>
        /// TakeWhile stops at the first step whose plain text lacks every prefix, using a
        /// culture-aware, case-insensitive match. With prefix "Given", the steps "given a", "When
        /// b", "Given c" yield only "given a".
        /// </summary>
        public static IEnumerable<TStep> GetLeadingPrefixedTestSteps<TStep>(Func<TStep, HtmlString> toHtmlString, IEnumerable<TStep> testSteps, string[] prefixes)
        {
            return testSteps.TakeWhile(step =>
            {
                string plainText = toHtmlString(step).ToPlainText();
                return prefixes.Any(p => plainText.StartsWith(p, StringComparison.CurrentCultureIgnoreCase));
            });
        }
    }
}
