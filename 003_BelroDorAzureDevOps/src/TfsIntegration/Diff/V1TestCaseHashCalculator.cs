/*
 * Produces version 1 hashes by building a normalized Gherkin-like text of a test case and hashing
 * that text. The text holds sorted tags, sorted work item ids, the title line, each step with its
 * doc string and table, and an examples table. Local and remote data go through the same path, so
 * their hashes can be compared directly. A fixed constant marks an item that was removed locally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Gherkin;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.TfsIntegration.Diff
{
    public class V1TestCaseHashCalculator : ITestCaseHashCalculator
    {
        /// <summary>
        /// ParseHash flags a hash as the removed-item marker only when the string is exactly equal
        /// to this value.
        /// </summary>
        internal const string RemovedLocalItemHashValue = "0000180E4CE2E5FB417798BB2C419051";
        private readonly IBelroDorTracer _tracer;

        public int HashVersion { get { return 1; } }

        private readonly IKeywordParser _keywordParser = GherkinKeywordParser.Default;

        public V1TestCaseHashCalculator(IBelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        public TestCaseHash GetRemovedLocalItemHash()
        {
            return new TestCaseHash(1, RemovedLocalItemHashValue, true);
        }

        public TestCaseHash ParseHash(string hashValue)
        {
            return new TestCaseHash(1, hashValue, RemovedLocalItemHashValue.Equals(hashValue));
        }

        public TestCaseHash CalculateForLocal(TestCaseSourceData testCaseSourceData)
        {
            return CalculateInternal(testCaseSourceData);
        }

        public TestCaseHash CalculateForRemote(TestCaseSourceData testCaseSourceData)
        {
            return CalculateInternal(testCaseSourceData);
        }

        private TestCaseHash CalculateInternal(TestCaseSourceData testCaseSourceData)
        {
            var stringRepresentation = GetStringRepresentationV1(testCaseSourceData);
            // The prefix gives invalid data a different hash from valid data with the same text.
            if (testCaseSourceData.IsInvalid)
            {
                stringRepresentation = "INVALID:" + stringRepresentation;
            }

            var hash = StringHashProvider.ComputeHash(stringRepresentation);

            // Logs the hash, then the full hashed text, between separator lines.
            _tracer.LogDiag(TestCaseSyncHashCalculator.DiagCategory, "---" + hash);
            _tracer.LogDiag(TestCaseSyncHashCalculator.DiagCategory, stringRepresentation);
            _tracer.LogDiag(TestCaseSyncHashCalculator.DiagCategory, "---");

            return new TestCaseHash(1, hash, false);
        }

        public string GetStringRepresentationV1(TestCaseSourceData testCaseSourceData)
        {
            return GetTransformedScenarioTextInternal(testCaseSourceData, true, true);
        }

        public const string Indent = "  ";

        public string GetTransformedScenarioTextInternal(TestCaseSourceData testCaseSourceData, bool includeExamples, bool normalizeParams)
        {
            var result = new StringBuilder();
            if (testCaseSourceData.Tags.Any())
            {
                // Sorting keeps the hash independent of tag order; tags "b" and "a" give the line
                // "@a @b".
                var labelTags = testCaseSourceData.Tags.OrderBy(t => t).Select(t => "@" + t);
                var tagsLine = string.Join(" ", labelTags);
                if (!string.IsNullOrWhiteSpace(tagsLine))
                    result.AppendLine(tagsLine);
            }
            // Links are only written in the normalized form. Ids are sorted numerically, so ids 12
            // and 3 give "@wi:3 @wi:12".
            if (normalizeParams && testCaseSourceData.Links.Any())
            {
                result.Append("@wi:");
                result.AppendLine(string.Join(" @wi:", testCaseSourceData.Links.OrderBy(l => l.WorkItemIdentifier.GetNumericId()).Select(l => l.WorkItemIdentifier.GetNumericId())));
            }

            // An explicit TitlePrefix wins; otherwise the parser supplies its keyword for
            // data-driven or plain test cases.
            result.Append(testCaseSourceData.TitlePrefix ?? _keywordParser.GetPrimaryLocalTestCaseKeyword(testCaseSourceData.IsDataDriven));
            result.Append(": ");
            result.AppendLine(testCaseSourceData.Title);

            foreach (var testStep in testCaseSourceData.TestSteps)
            {
                result.Append(GetStepText(testStep));
            }

            if (testCaseSourceData.ParamValues.Any() && includeExamples)
            {
                AppendScenarioOutlineExamplesText(result, normalizeParams ? NormalizeParamValues(testCaseSourceData.ParamValues) : testCaseSourceData.ParamValues);
            }

            return result.ToString();
        }

        private string GetStepText(TestStepSourceData testStep)
        {
            // Each step line is the optional prefix, a two-space indent, the keyword and the text
            // with parameters shown as <name>.
            var result = new StringBuilder(testStep.Prefix ?? "");
            result.Append(Indent);
            result.Append(testStep.Keyword);
            result.AppendLine(ReplaceParameter(testStep.Text));

            if (testStep.DocStringArgument != null)
            {
                result.AppendLine("    \"\"\"");
                result.Append("    ");
                // Replacing each newline with newline plus four spaces indents every line of the
                // doc string, not just the first.
                result.AppendLine(ReplaceParameter(testStep.DocStringArgument).Replace("\n", "\n    "));
                result.AppendLine("    \"\"\"");
            }

            var table = testStep.TableArgument;
            if (table != null)
            {
                AppendTable(table, result, "    ");
            }

            return result.ToString();
        }

        private static void AppendScenarioOutlineExamplesText(StringBuilder result, TestCaseParameters[] paramValues)
        {
            result.AppendLine("Examples:");
            var table = new List<string[]>();
            // The header comes from the first row's keys, and every row is read by those names.
            // The caller only runs this when ParamValues is non-empty, so index 0 exists.
            table.Add(paramValues[0].Keys.ToArray());
            table.AddRange(paramValues.Select(pv => table[0].Select(columnName => pv[columnName]).ToArray()));

            AppendPlainTable(table.ToArray(), result);
        }

        public static string ReplaceParameter(ParameterizedText parameterizedText)
        {
            return string.Join("", parameterizedText.Parts.Select(p => p.IsParameter ? "<" + p.ParameterName + ">" : p.LiteralText));
        }

        private static void AppendTable(IEnumerable<ParameterizedText[]> table, StringBuilder result, string indent = null)
        {
            AppendPlainTable(table.Select(r => r.Select(ReplaceParameter).ToArray()).ToArray(), result, indent);
        }

        private static void AppendPlainTable(string[][] plainTable, StringBuilder result, string indent = null)
        {
            // An empty table, or one whose first row is empty, adds nothing.
            if (plainTable.Length == 0 || plainTable[0].Length == 0)
                return;

            indent = indent ?? Indent;
            var firstColumnIndex = 0;
            // Each column's width is the longest value in it across all rows, so cells line up.
            // For values "a" and "abc", "a" is padded to give "| a   |" next to "| abc |".
            var columnWidths = Enumerable
                .Range(0, plainTable[0].Length)
                .Select(i => plainTable.Max(r => r[i].Length))
                .ToArray();

            foreach (var row in plainTable)
            {
                result.Append(indent);
                result.Append("|");
                for (var columnIndex = firstColumnIndex; columnIndex < row.Length; columnIndex++)
                {
                    var value = row[columnIndex];
                    result.Append(' ');
                    result.Append(value);
                    result.Append(' ', columnWidths[columnIndex] - value.Length);
                    result.Append(" |");
                }

                result.AppendLine();
            }
        }

        private TestCaseParameters[] NormalizeParamValues(TestCaseParameters[] paramValues)
        {
            // Each row's parameters are sorted by name, so the examples columns do not depend on
            // source order. An empty array is returned unchanged.
            return paramValues.Any() ? paramValues.Select(pv => new TestCaseParameters(pv.OrderBy(p => p.ParameterName))).ToArray() : paramValues;
        }
    }
}
