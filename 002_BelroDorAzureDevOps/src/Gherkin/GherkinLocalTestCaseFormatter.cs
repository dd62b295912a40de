/*
 * Renders TestCaseSourceData back into Gherkin text: an optional tag line, the title line, each
 * step with its doc string or table argument, and for outlines an Examples table. Default keywords
 * come from the IKeywordParser given to the constructor, and AppendKeyword and AppendDocString are
 * virtual so subclasses can change how keywords and doc strings are written. Parameters are
 * printed as <name>, and tables are padded so columns line up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.TfsIntegration;

namespace BelroDor.AzureDevOps.Gherkin
{
    public class GherkinLocalTestCaseFormatter : ILocalTestCaseFormatter
    {
        private readonly IKeywordParser _keywordParser;

        public GherkinLocalTestCaseFormatter(IKeywordParser keywordParser)
        {
            _keywordParser = keywordParser;
        }

        public string ToTraceString(TestCaseSourceData testCaseSourceData)
        {
            // Trace output keeps every tag, background step and the examples.
            return GetScenarioText(testCaseSourceData, true, null, false);
        }

        protected virtual void AppendKeyword(StringBuilder result, string keyword)
        {
            result.Append(keyword);
        }

        public string GetScenarioText(TestCaseSourceData testCaseSourceData, bool includeExamples, string[] excludeTags = null, bool excludeBackground = false)
        {
            StringBuilder result = new StringBuilder();
            var tags = testCaseSourceData.Tags;
            if (excludeTags != null)
                tags = tags.Except(excludeTags).ToArray();

            if (tags.Any())
            {
                // Tags are sorted and nulls dropped, e.g. {"tc:12", "smoke"} becomes "@smoke
                // @tc:12"; a blank result writes no tag line.
                var tagText = string.Join(" ",
                    tags.OrderBy(t => t).Where(t => t != null).Select(t => $"@{t}"));
                if (!string.IsNullOrWhiteSpace(tagText))
                    result.AppendLine(tagText);
            }

            // The stored keyword, such as the scenario's own, wins; the keyword parser's primary
            // keyword for data-driven or plain cases is used only when none was recorded.
            AppendKeyword(result, testCaseSourceData.TitlePrefix ?? _keywordParser.GetPrimaryLocalTestCaseKeyword(testCaseSourceData.IsDataDriven));
            result.Append(": ");
            result.AppendLine(testCaseSourceData.Title);

            foreach (var testStep in testCaseSourceData.TestSteps)
            {
                if (excludeBackground && IsBackgroundStep(testStep))
                    continue;

                result.Append(GetStepText(testStep));
            }

            // ParamValues must not be null here, since Any is called on it before includeExamples
            // is checked.
            if (testCaseSourceData.ParamValues.Any() && includeExamples)
                AppendScenarioOutlineExamplesText(result, testCaseSourceData.ParamValues);

            return result.ToString();
        }

        public string GetScenarioOutlineExamplesText(TestCaseParameters[] paramValues)
        {
            StringBuilder result = new StringBuilder();
            AppendScenarioOutlineExamplesText(result, paramValues);
            return result.ToString();
        }

        private void AppendScenarioOutlineExamplesText(StringBuilder result, TestCaseParameters[] paramValues)
        {
            AppendKeyword(result, "Examples");
            result.AppendLine(":");

            List<string[]> table = new List<string[]>();
            // Column order comes from the first row's keys, and every row is read by those names,
            // e.g. keys (user, pwd) and rows {a,1},{b,2} give the header "user | pwd" then "a | 1"
            // and "b | 2"; at least one row is required.
            table.Add(paramValues[0].Keys.ToArray());
            table.AddRange(paramValues.Select(pv => table[0].Select(columnName => pv[columnName]).ToArray()));

            AppendPlainTextTable(table.ToArray(), result);
        }

        public bool IsBackgroundStep(TestStepSourceData testStep)
        {
            // A step counts as background when its prefix, with trailing colon and spaces trimmed,
            // e.g. "Background: " to "Background", is one of the dialect's background keywords;
            // this needs a GherkinKeywordParser and steps whose prefixes were set by the analyzer.
            return testStep.Prefix != null && _keywordParser is GherkinKeywordParser gkp && gkp.GetBackgroundKeywords().Contains(testStep.Prefix.TrimEnd(':', ' '));
        }

        public const string Indent = "  ";

        public string GetStepText(TestStepSourceData testStep, bool includePrefix = true)
        {
            StringBuilder result = new StringBuilder();
            result.Append(Indent);
            if (testStep.Prefix != null && includePrefix)
                result.Append(testStep.Prefix);

            // The keyword is followed directly by the text, relying on Gherkin step keywords
            // carrying their own trailing space.
            AppendKeyword(result, testStep.Keyword);
            result.AppendLine(ReplaceParameter(testStep.Text));

            if (testStep.DocStringArgument != null)
                AppendDocString(testStep, result);

            if (testStep.TableArgument != null)
                AppendTable(testStep.TableArgument, result, "    ");

            return result.ToString();
        }

        protected virtual void AppendDocString(TestStepSourceData testStep, StringBuilder result)
        {
            result.AppendLine("    \"\"\"");
            result.Append("    ");
            // Newlines inside the content are re-indented so every doc string line sits four
            // spaces in.
            result.AppendLine(ReplaceParameter(testStep.DocStringArgument).Replace("\n", "\n    "));
            result.AppendLine("    \"\"\"");
        }

        public static string ReplaceParameter(ParameterizedText parameterizedText)
        {
            // Literal parts are written as they are and parameter parts as <name>, giving back
            // Gherkin outline syntax.
            return string.Join("", parameterizedText.Parts.Select(p => p.IsParameter ? "<" + p.ParameterName + ">" : p.LiteralText));
        }

        public static string ReplaceParameter(string text)
        {
            // Converts @name tokens to <name>, e.g. "user @login" becomes "user <login>"; the name
            // takes only letters, digits and underscores.
            Regex regex = new Regex("@(?<name>[a-zA-Z_0-9]+)");
            return regex.Replace(text, match =>
            {
                var paramName = match.Groups["name"].Value;

                return $"<{paramName}>";
            });
        }

        private static void AppendTable(IEnumerable<ParameterizedText[]> table, StringBuilder result, string indent = null)
        {
            AppendPlainTextTable(table.Select(r => r.Select(ReplaceParameter).ToArray()).ToArray(), result, indent);
        }

        private static void AppendPlainTextTable(string[][] plainTextTable, StringBuilder result, string indent = null)
        {
            // An empty table, or one whose first row has no cells, writes nothing.
            if (plainTextTable.Length == 0 || plainTextTable[0].Length == 0)
                return;

            indent = indent ?? Indent;

            // Each width is the longest cell in that column across all rows, header included;
            // every row needs at least as many cells as the first.
            int[] colWidths = Enumerable.Range(0, plainTextTable[0].Length).Select(i => plainTextTable.Max(r => r[i].Length)).ToArray();

            foreach (var row in plainTextTable)
            {
                result.Append(indent);
                result.Append("|");
                for (int i = 0; i < row.Length; i++)
                {
                    var cell = row[i];
                    result.Append(' ');
                    result.Append(cell.Replace("|", "\\|"));
                    // Pads each cell to its column width, e.g. width 5 and cell "ab" add three
                    // spaces, giving "| ab    |".
                    result.Append(' ', colWidths[i] - cell.Length);
                    result.Append(" |");
                }

                result.AppendLine();
            }
        }
    }
}
