/*
 * Turns Gherkin step source data into the HTML that a test case step holds. Each step becomes a
 * paragraph with its optional prefix and a bold keyword. A data table follows, either as an HTML
 * table or as plain text in a pre block, and then any doc string in a pre block. Parameters
 * written as <name> become @name in every text part, and the text between them is escaped and
 * spaced. Three settings choose whether Then steps go to the expected result, how tables render,
 * and whether titles carry the keyword.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public class TestCaseFormatter
    {
        private readonly bool _useExpectedResultForThenSteps;
        private readonly bool _synchronizeDataTableAsPlainText;
        private readonly bool _prefixTitle;

        public TestCaseFormatter(SyncSettings settings) : this(settings.UseExpectedResultForThenSteps, settings.SynchronizeDataTableAsPlainText, settings.PrefixTitle)
        {
        }

        /// <summary>
        /// Defaults are: Then steps as titles, tables as HTML, and titles prefixed with the
        /// keyword.
        /// </summary>
        internal TestCaseFormatter(bool useExpectedResultForThenSteps = false, bool synchronizeDataTableAsPlainText = false, bool prefixTitle = true)
        {
            _useExpectedResultForThenSteps = useExpectedResultForThenSteps;
            _synchronizeDataTableAsPlainText = synchronizeDataTableAsPlainText;
            _prefixTitle = prefixTitle;
        }

        /// <summary>
        /// With prefixing on, keyword 'Scenario' and name 'Login' give 'Scenario: Login'; with it
        /// off, only 'Login'.
        /// </summary>
        public string FormatTestCaseTitle(string keyword, string scenarioName)
        {
            return _prefixTitle ? $"{keyword}: {scenarioName}" : scenarioName;
        }

        public TestStepData FormatStep(TestStepSourceData testStepSourceData)
        {
            var html = FormatStepTitle(testStepSourceData);

            var testStepData = new TestStepData();
            
            // IsThenStep is nullable, so null counts the same as false, and only the two setting
            // combinations put the HTML into the expected result.
            if (testStepSourceData.IsThenStep == true && _useExpectedResultForThenSteps)
                testStepData.HtmlExpectedResult = html;
            else
                testStepData.HtmlTitle = html;

            return testStepData;
        }

        /// <summary>
        /// Step text, table cells and doc strings all go through parameter replacement, so
        /// '&lt;x&gt;' is never written through as a raw tag.
        /// </summary>
        public HtmlString FormatStepTitle(TestStepSourceData step)
        {
            StringBuilder text = new StringBuilder();
            text.Append("<p>");
            text.Append(step.Prefix ?? "");
            text.Append("<b>" + step.Keyword + "</b>");
            AppendTextWithParameterReplacements(step.Text, text);
            text.Append("</p>");

            if (step.TableArgument != null)
            {
                if (_synchronizeDataTableAsPlainText)
                {
                    AppendDataTableAsPainText(text, step.TableArgument);
                }
                else
                {
                    AppendDataTable(text, step.TableArgument);
                }
            }
            if (step.DocStringArgument != null)
            {
                AppendDocString(text, step.DocStringArgument);
            }

            return new HtmlString(text.ToString());
        }

        /// <summary>
        /// The table is rendered by TestStepSourceData.AppendTable with an empty indent and false
        /// for its final flag, then wrapped like a doc string, so it also gets parameter
        /// replacement and a trailing trim.
        /// </summary>
        private void AppendDataTableAsPainText(StringBuilder text, string[][] stepTableArgument)
        {
            StringBuilder plainDataTable = new StringBuilder();
            
            TestStepSourceData.AppendTable(stepTableArgument, plainDataTable,"",false);

            AppendDocString(text, plainDataTable.ToString());
        }

        private void AppendDataTable(StringBuilder text, string[][] tableArgument)
        {
            text.Append("<table border=1>");
            // Only the first row is treated as the header and rendered as italic th cells.
            bool header = true;
            foreach (var row in tableArgument)
            {
                text.Append("<tr>");
                foreach (var cell in row)
                {
                    text.Append(header ? "<th><i>" : "<td>");
                    AppendTextWithParameterReplacements(cell, text);
                    text.Append(header ? "</i></th>" : "</td>");
                }

                text.Append("</tr>");
                header = false;
            }

            text.Append("</table>");
        }

        private void AppendDocString(StringBuilder text, string docStringArg)
        {
            text.Append("<pre>");
            AppendTextWithParameterReplacements(docStringArg.TrimEnd(), text);
            text.Append("</pre>");
        }

        /// <summary>
        /// Matches '&lt;' followed by one or more non-'&gt;' characters and '&gt;', so '&lt;&gt;'
        /// is not a parameter.
        /// </summary>
        private static Regex ParamRe = new Regex(@"\<(?<param>[^\>]+)\>");

        /// <summary>
        /// Example: 'I type &lt;name&gt; now' emits the escaped 'I type ', then '@' and the escaped
        /// 'name', then the escaped ' now'. Text after the last match is flushed by the final
        /// InsertUntil.
        /// </summary>
        private void AppendTextWithParameterReplacements(string text, StringBuilder result)
        {
            text = text.AddWhitespacesWhenParameterIsAtTextBoundary();
            MatchCollection paramMatches = ParamRe.Matches(text);
            int lastPosition = 0;
            foreach (Match stepParamMatch in paramMatches)
            {
                InsertUntil(text, result, stepParamMatch.Index, lastPosition);

                result.Append("@");
                result.Append(TestCaseStepEscaping.EscapeParameterName(stepParamMatch.Groups["param"].Value));

                lastPosition = stepParamMatch.Index + stepParamMatch.Length;
            }

            InsertUntil(text, result, text.Length, lastPosition);
        }

        private void InsertUntil(string text, StringBuilder result, int insertUntilIndex, int lastPosition)
        {
            if (insertUntilIndex > lastPosition)
            {
                var textPart = text.Substring(lastPosition, insertUntilIndex - lastPosition);

                //add a space if we don't have one and the matched parameter is not at the start or end of the step text
                // this is a hack needed since the MTM UI controls are too aggressive when removing whitespaces from the start and end of a text (e.g. "UiTest.Template.Visibility #0")
                if (lastPosition > 0 && !Char.IsWhiteSpace(textPart[0]))
                    result.Append(" ");

                AppendEscapedText(textPart, result);
            }
        }

        private void AppendEscapedText(string text, StringBuilder result)
        {
            result.Append(TestCaseStepEscaping.EscapeStepText(text));
        }
    }
}
