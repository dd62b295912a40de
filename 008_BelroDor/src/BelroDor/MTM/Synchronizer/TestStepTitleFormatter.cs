/*
 * Turns a SpecFlow step into the HTML text of a test case step: the optional prefix, the bold
 * keyword, the step text with "<param>" placeholders rewritten as "@param", then any data table
 * and doc string. FormatStep puts that text in the expected result for expected-result steps when
 * the option is on, and in the title otherwise. Data tables become an HTML table, or plain text in
 * a pre block when synchronizeDataTableAsPlainText is set.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BelroDor.MTM.Interfaces.TfsIntegration;
using BelroDor.MTM.TfsIntegration;

namespace BelroDor.MTM.Synchronizer
{
    public class TestStepTitleFormatter
    {
        /// <summary>
        /// Matches a placeholder such as "&lt;user name&gt;": any run of characters other than
        /// '&gt;' between angle brackets.
        /// </summary>
        private static readonly Regex ParamRe = new Regex(@"\<(?<param>[^\>]+)\>");

        private readonly bool useExpectedResultForThenSteps;
        private readonly bool synchronizeDataTableAsPlainText;

        public TestStepTitleFormatter(bool useExpectedResultForThenSteps = false, bool synchronizeDataTableAsPlainText = false)
        {
            this.useExpectedResultForThenSteps = useExpectedResultForThenSteps;
            this.synchronizeDataTableAsPlainText = synchronizeDataTableAsPlainText;
        }

        public TestStepData FormatStep(TestStepSourceData testStepSourceData)
        {
            string stepTitle = FormatStepTitle(testStepSourceData);

            var testStepData = new TestStepData();
            if (testStepSourceData.IsExpectedResult && useExpectedResultForThenSteps)
                testStepData.HtmlExpectedResult = stepTitle;
            else
                testStepData.HtmlTitle = stepTitle;
            return testStepData;
        }

        public string FormatStepTitle(TestStepSourceData step)
        {
            StringBuilder result = new StringBuilder(step.Prefix ?? "");
            result.Append(string.Format("<b>{0}</b>", step.Keyword));

            AppendTextWithParameterReplacements(step.Text, result);

            if (step.TableArgument != null)
            {
                if (synchronizeDataTableAsPlainText)
                    AppendDataTableAsPainText(result, step.TableArgument);
                else
                    AppendDataTable(result, step.TableArgument);
            }

            if (step.DocStringArgument != null)
                AppendDocString(result, step.DocStringArgument);

            return result.ToString();
        }

        private void AppendDataTableAsPainText(StringBuilder text, string[][] stepTableArgument)
        {
            var dataTableBuilder = new StringBuilder();
            // The table is rendered as text first and then emitted like a doc string, so it lands
            // in a pre block with trailing whitespace trimmed.
            TestStepSourceData.AppendTable(stepTableArgument, dataTableBuilder, "", false);
            AppendDocString(text, dataTableBuilder.ToString());
        }

        private void AppendDataTable(StringBuilder text, string[][] tableArgument)
        {
            text.Append("<table border=1>");
            bool first = true;
            foreach (string[] row in tableArgument)
            {
                text.Append("<tr>");
                foreach (var cell in row)
                {
                    // Only cells of the first row become italic header cells, because first turns
                    // false after that row.
                    text.Append(first ? "<th><i>" : "<td>");
                    AppendTextWithParameterReplacements(cell, text);
                    text.Append(first ? "</i></th>" : "</td>");
                }
                text.Append("</tr>");
                first = false;
            }
            text.Append("</table>");
        }

        private void AppendDocString(StringBuilder text, string docStringArg)
        {
            text.Append("<pre>");
            // Trailing whitespace, including final newlines, is trimmed, and placeholders inside
            // the doc string are rewritten too.
            AppendTextWithParameterReplacements(docStringArg.TrimEnd(), text);
            text.Append("</pre>");
        }

        private void AppendTextWithParameterReplacements(string text, StringBuilder result)
        {
            // VstsCompatibility adjusts the text before placeholders are searched, so match
            // positions refer to the adjusted text.
            text = VstsCompatibility.AddWhitespacesWhenParameterIsAtTextBoundary(text);

            // Text between placeholders is escaped and appended, each placeholder becomes "@" plus
            // its escaped name, and the tail after the last match is appended last.
            MatchCollection matches = ParamRe.Matches(text);
            var lastPosition = 0;
            foreach (Match match in matches.Cast<Match>())
            {
                InsertUntil(text, result, match.Index, lastPosition);
                result.Append("@");
                result.Append(TestCaseStepEscaping.EscapeParameterName(match.Groups["param"].Value));
                lastPosition = match.Index + match.Length;
            }

            InsertUntil(text, result, text.Length, lastPosition);
        }

        /// <summary>
        /// Inserts a portion of the text in the result builder if the insertUntilIndex has higher value than lastPosition.
        /// It adds whitespaces if needed.
        /// </summary>
        /// <param name="text">Complete input text</param>
        /// <param name="result">Resulting text to append to</param>
        /// <param name="insertUntilIndex">Index of the last character to insert + 1</param>
        /// <param name="lastPosition">Current index of the last inserted character + 1</param>
        private void InsertUntil(string text, StringBuilder result, int insertUntilIndex, int lastPosition)
        {
            if (insertUntilIndex > lastPosition)
            {
                var substring = text.Substring(lastPosition, insertUntilIndex - lastPosition);
                // A chunk that follows a placeholder gets a leading space unless it already starts
                // with whitespace, so "apples" after "<count>" is appended as " apples". Two
                // adjacent placeholders have no chunk between them and get no space.
                if (lastPosition > 0 && !char.IsWhiteSpace(substring[0]))
                    result.Append(" ");
                AppendEscapedText(substring, result);
            }
        }

        private void AppendEscapedText(string text, StringBuilder result)
        {
            result.Append(TestCaseStepEscaping.EscapeStepText(text));
        }
    }
}
