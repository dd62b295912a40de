/*
 * Reads and writes Gherkin steps stored as Jira wiki markup. ParseSteps strips the markup and lets
 * the base parser do the rest. The nested formatter, returned by CreateFormatter, writes keywords
 * in bold and wraps doc strings in noformat blocks, so text it writes passes back through the same
 * stripping.
 */
#nullable disable
using System;
using System.Text;
using System.Text.RegularExpressions;
using BelroDor.Analyzing;
using static BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Gherkin;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tracing;

namespace BelroDor.Integration.Jira.JiraTcm
{
    /// <summary>
    /// Supports creating Gherkin formatted steps from the <see cref="TestStepData"/> collection.
    /// </summary>
    public class WikiMarkupGherkinStepParser : GherkinStepParser
    {
        public WikiMarkupGherkinStepParser(SyncSettings settings, BelroDorTracer tracer) : base(settings, tracer)
        {
        }

        protected override GherkinLocalTestCaseFormatter CreateFormatter(GherkinKeywordParser keywordParser)
        {
            return new WikiMarkupGherkinLocalTestCaseFormatter(keywordParser);
        }

        public override TestStepData[] ParseSteps(string gherkinText, out TestCaseDataRow[] testCaseParameterValues)
        {
            string plainText = ToPlainText(gherkinText);

            return base.ParseSteps(plainText, out testCaseParameterValues);
        }

        private string ToPlainText(string gherkinText)
        {
            // Removes every asterisk not preceded by a backslash and every brace token on one
            // line. E.g. "*Given* a user" becomes "Given a user" and a "{noformat}" line becomes
            // empty; an escaped "\*" keeps its backslash.
            string result = Regex.Replace(gherkinText, @"((?<!\\)[\*]|\{.*?\})", "");
            return result;
        }


        private class WikiMarkupGherkinLocalTestCaseFormatter : GherkinLocalTestCaseFormatter
        {
            public WikiMarkupGherkinLocalTestCaseFormatter(IKeywordParser keywordParser) : base(keywordParser)
            {
            }

            /// <summary>
            /// Trailing whitespace stays outside the bold marks, so "Given " becomes "*Given* "; a
            /// null keyword writes nothing.
            /// </summary>
            protected override void AppendKeyword(StringBuilder result, string keyword)
            {
                if (keyword == null)
                    return;

                string withoutTrailingSpace = keyword.TrimEnd();
                result.Append("*");
                result.Append(withoutTrailingSpace);
                result.Append("*");
                result.Append(keyword.Substring(withoutTrailingSpace.Length));
            }

            protected override void AppendDocString(TestStepSourceData testStep, StringBuilder result)
            {
                // The fence lines go before and after the doc string the base formatter writes,
                // and ToPlainText removes them again when reading.
                result.AppendLine("{noformat}");
                base.AppendDocString(testStep, result);
                result.AppendLine("{noformat}");
            }
        }

    }
}
