/*
 * Turns test case data stored as HTML back into Gherkin-style source parts. ParseTitle normalises
 * a title to "keyword: text". ParseStep splits one stored step into up to two parts, action and
 * expected result, and runs each through ParseHtmlStepPart. That method unwraps an outer div and
 * extracts the first table as a cell grid. It takes the first paragraph as the step line and the
 * rest as a doc string, then asks the keyword parser for the step keyword. Small regex helpers
 * strip span, bold and div tags and turn p and br tags into line breaks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.MTM.Interfaces.TfsIntegration;

namespace BelroDor.MTM.TfsIntegration
{
    public class TestCaseParser
    {
        public static string ParseTitle(string title, bool hasParamValues, IKeywordParser keywordParser)
        {
            // Only the first colon splits. For example, "Scenario: a: b" gives the keyword
            // "Scenario" and the text "a: b". Without a colon, the whole trimmed title is the
            // text.
            var specIndex = title.IndexOf(':');
            string text;
            string keyword = null;

            if (specIndex < 0)
            {
                text = title.Trim();
            }
            else
            {
                text = title.Substring(specIndex + 1).Trim();
                keyword = title.Substring(0, specIndex).Trim();
            }

            // A keyword is kept only if it belongs to the list matching hasParamValues: outline
            // keywords for parameterised cases, scenario keywords otherwise. For example, "Foo:
            // bar" without parameters has "Foo" dropped and replaced below.
            if (keyword != null)
            {
                if (hasParamValues && !keywordParser.GetScenarioOutlineKeywords().Contains(keyword))
                    keyword = null;
                if (!hasParamValues && !keywordParser.GetScenarioKeywords().Contains(keyword))
                    keyword = null;
            }

            // First throws if the keyword parser returns an empty list.
            if (keyword == null)
                keyword = hasParamValues ? 
                    keywordParser.GetScenarioOutlineKeywords().First() : 
                    keywordParser.GetScenarioKeywords().First();

            return string.Format("{0}: {1}", keyword, text);
        }

        public static IEnumerable<TestStepSourceData> ParseStep(TestStepData testStepData, IKeywordParser keywordParser)
        {
            if (!String.IsNullOrWhiteSpace(testStepData.HtmlTitle))
            {
                // ParseHtmlStepPart returns null when the step text is empty, so the sequence can
                // contain null elements.
                yield return ParseHtmlStepPart(keywordParser, testStepData.HtmlTitle, false);
            }

            if (!String.IsNullOrWhiteSpace(testStepData.HtmlExpectedResult))
            {
                yield return ParseHtmlStepPart(keywordParser, testStepData.HtmlExpectedResult, true);
            }
        }

        static TestStepSourceData ParseHtmlStepPart(IKeywordParser keywordParser, string text, bool isExpectedResult)
        {
            var testStepSourceData = new TestStepSourceData() { IsExpectedResult = isExpectedResult };

            // The pattern is anchored and, without Singleline, "." stops at newlines. Only a
            // single div wrapping the whole one-line string is unwrapped.
            var div = new Regex("^<div>(?<content>.*)</div>$", RegexOptions.IgnoreCase);
            text = div.Replace(text, m => m.Groups["content"].Value);

            // Only the first table is taken, and a table spanning newlines does not match. It is
            // cut out so the paragraph parsing below does not see its cells.
            var tableRegex = new Regex("<table.*?>.*?</table>", RegexOptions.IgnoreCase);
            var match = tableRegex.Match(text);
            if (match.Success)
            {
                testStepSourceData.TableArgument = ParseTable(match.Value);
                text = text.Remove(match.Index, match.Length);
            }

            var stepText = text;
            var docString = "";

            var pRegex = new Regex("<p>(?<stepline>.*?)</p>", RegexOptions.IgnoreCase);
            var pmatch = pRegex.Match(text);
            // The first paragraph is the step line, and everything after it becomes the doc
            // string. With no paragraph, the whole text is the step line and there is no doc
            // string.
            if (pmatch.Success)
            {
                stepText = pmatch.Groups["stepline"].Value;
                docString = CleanupString(text.Substring(pmatch.Index + pmatch.Length));
            }

            // br tags become newlines before the split, so only the first visual line survives.
            stepText = KeepFirstLine(CleanupString(stepText));

            if (string.IsNullOrEmpty(stepText))
                return null;

            string text2;
            var keyword = keywordParser.ParseStepKeyword(stepText, out text2);

            text2 = VstsCompatibility.UndoAddWhitespacesWhenParameterIsAtTheBeginningOfStepText(text2);

            testStepSourceData.Text = text2;

            // An unknown keyword does not drop the step. Its text is kept and it is marked
            // invalid.
            if (keyword != null)
                testStepSourceData.Keyword = keyword;
            else
                testStepSourceData.IsValid = false;

            if (docString.Length > 0)
                testStepSourceData.DocStringArgument = docString;

            return testStepSourceData;
        }

        static string KeepFirstLine(string text)
        {
            text = ReplaceBRs(text);
            return text.Split('\r', '\n')[0];
        }

        static string[][] ParseTable(string tableHtml)
        {
            var rowRegex = new Regex("<tr.*?>(?<row>.*?)</tr>", RegexOptions.IgnoreCase);
            // Header cells are written as <th><i>...</i></th>, data cells as <td>...</td>.
            var cellRegex = new Regex("<t[dh].*?>(?:<i>)?(?<cell>.*?)(?:</i>)?</t[dh]>", RegexOptions.IgnoreCase);

            var tableData = new List<List<string>>();
            foreach (Match row in rowRegex.Matches(tableHtml))
            {
                var rowString = row.Groups["row"].Value;
                var rowData = cellRegex.Matches(rowString).OfType<Match>().Select(m => CleanupString(m.Groups["cell"].Value)).ToList();
                tableData.Add(rowData);
            }
            if (tableData.Count == 0)
                return null;

            // Short rows are padded with empty strings. For example, rows of 3 and 2 cells become
            // a 2 by 3 grid, with the second row ending in "".
            var columnCount = tableData.Max(r => r.Count);
            // fill up rows 
            foreach (var row in tableData.Where(r => r.Count < columnCount))
            {
                while (row.Count < columnCount)
                    row.Add(String.Empty);
            }
            return tableData.Select(r => r.ToArray()).ToArray();
        }

        static string CleanupString(string text)
        {
            // nbsp is replaced first, then span, bold and div tags are stripped, and finally
            // paragraphs and br tags become newlines before trimming.
            return ConvertToMultilineString(RemoveDivs(RemoveSpans(RemoveNbsp(text)))).Trim();
        }

        static string RemoveNbsp(string text)
        {
            var nbspRegex = new Regex("&nbsp;", RegexOptions.IgnoreCase);
            return nbspRegex.Replace(text, " ");
        }

        static string RemoveSpans(string text)
        {
            var spanRegex = new Regex(@"<\/?span.*?>", RegexOptions.IgnoreCase);
            text = spanRegex.Replace(text, "");
            var boldRegex = new Regex(@"<\/?b>", RegexOptions.IgnoreCase);
            text = boldRegex.Replace(text, "");
            return text;
        }

        static string RemoveDivs(string text)
        {
            var divRegex = new Regex(@"<\/?div.*?>", RegexOptions.IgnoreCase);
            return divRegex.Replace(text, "");
        }

        static string ReplaceBRs(string text)
        {
            var brRegex = new Regex(@"<br\s*\/?>", RegexOptions.IgnoreCase);
            return brRegex.Replace(text, Environment.NewLine);
        }

        static string ConvertToMultilineString(string text)
        {
            var emptyPRegex = new Regex(@"<p\s*\/>", RegexOptions.IgnoreCase);
            text = emptyPRegex.Replace(text, Environment.NewLine);

            Regex pRegex = new Regex(@"<p.*?>(?<line>.*?)</p>", RegexOptions.IgnoreCase);
            // Each paragraph becomes its inner text followed by a newline, while self-closing
            // empty paragraphs above become a bare newline.
            text = pRegex.Replace(text, match => match.Groups["line"].Value + Environment.NewLine);

            text = ReplaceBRs(text);

            return text;
        }
    }
}
