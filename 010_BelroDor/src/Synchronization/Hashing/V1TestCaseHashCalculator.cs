/*
 * Builds a canonical Gherkin-like text of a test case and hashes it as a version 1 hash. The text
 * holds sorted tags, numeric work item links, the title line, the steps with parameters written as
 * <name>, doc strings, tables and an Examples table with normalized column order. Invalid test
 * cases get an "INVALID:" prefix before hashing. Local, remote and untracked-link calculations all
 * share one path, so they give the same hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Integration;
using BelroDor.Parsing;
using BelroDor.Utils;
using BelroDor.Tracing;
using BelroDor.Gherkin;

namespace BelroDor.Synchronization.Hashing
{
    /// <summary>
    /// This class contains the V1 version of the test case hash calculation.
    /// It is kept to allow the smooth update of the hash values in the test assets.
    /// </summary>
    public class V1TestCaseHashCalculator : ITestCaseHashCalculator
    {
        private readonly IBelroDorTracer _tracer;

        /// <summary>
        /// Default indent for plain tables when the caller gives none, and the prefix of every step
        /// line.
        /// </summary>
        public const string Indent = "  ";
        public int HashVersion { get { return 1; } }
        private readonly IKeywordParser _keywordParser = GherkinKeywordParser.Default;

        public V1TestCaseHashCalculator(IBelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        public TestCaseHash GetRemovedLocalItemHash()
        {
            // A fixed marker value flagged as removed; ParseHash sets the removed flag only when
            // it sees exactly this value.
            return new TestCaseHash(HashVersion, "0000180E4CE2E5FB417798BB2C419051", true);
        }

        public TestCaseHash ParseHash(string hashValue)
        {
            // Any text parses as a version 1 hash; the comparison is case-sensitive.
            return new TestCaseHash(HashVersion, hashValue, "0000180E4CE2E5FB417798BB2C419051".Equals(hashValue));
        }

        public TestCaseHash CalculateForLocal(TestCaseSourceData testCaseSourceData)
        {
            return CalculateInternal(testCaseSourceData);
        }

        public TestCaseHash CalculateForRemote(TestCaseSourceData testCaseSourceData)
        {
            return CalculateInternal(testCaseSourceData);
        }

        public TestCaseHash CalculateForRemoteWithUntrackedLinks(TestCaseSourceData testCaseSourceData)
        {
            return CalculateInternal(testCaseSourceData);
        }

        public int CalculateFlagsHash(TestCaseSourceData testCaseSourceData, BelroDorConfiguration configuration)
        {
            return SharedCalculationLogic.CalculateFlagsHash(testCaseSourceData, configuration);
        }

        /// <summary>
        /// The "INVALID:" prefix keeps an invalid test case from hashing the same as a valid one
        /// with identical text. The hash and the full source text are logged under the "Hash"
        /// category before the result is returned.
        /// </summary>
        private TestCaseHash CalculateInternal(TestCaseSourceData testCaseSourceData)
        {
            var originInfo = GetStringRepresentationV1(testCaseSourceData);
            if (testCaseSourceData.IsInvalid)
                originInfo = "INVALID:" + originInfo;
            var hashValue = StringHashProvider.ComputeHash(originInfo, false);
            _tracer.LogDiag("Hash", "---" + hashValue);
            _tracer.LogDiag("Hash", originInfo);
            _tracer.LogDiag("Hash", "---");
            return new TestCaseHash(1, hashValue, false);
        }

        /// <summary>
        /// V1 always includes the examples and normalizes parameters and links.
        /// </summary>
        public string GetStringRepresentationV1(TestCaseSourceData testCaseSourceData)
        {
            return GetTransformedScenarioTextInternal(testCaseSourceData, true, true);
        }

        public string GetTransformedScenarioTextInternal(TestCaseSourceData testCaseSourceData, bool includeExamples, bool normalizeParams)
        {
            var result = new StringBuilder();

            if (testCaseSourceData.Tags.Any())
            {
                var tags = testCaseSourceData.Tags.SafeOrderBy().Select(t => "@" + t);
                var tagsText = string.Join(" ", tags);
                if (!string.IsNullOrWhiteSpace(tagsText))
                    result.AppendLine(tagsText);
            }

            // Links appear only when normalizing. String IDs are dropped and the rest are ordered
            // by numeric ID, e.g. links 12 and 5 give "@wi:5 @wi:12".
            if (normalizeParams && testCaseSourceData.Links.Any())
            {
                result.Append("@wi:");
                result.AppendLine(string.Join(" @wi:", testCaseSourceData.Links.Where(l => !l.WorkItemIdentifier.IsStringId).OrderBy(l => l.WorkItemIdentifier.GetNumericId()).Select(l => l.WorkItemIdentifier.GetNumericId())));
            }

            // An explicit TitlePrefix wins; otherwise the parser supplies the keyword for
            // data-driven or plain scenarios.
            result.Append(testCaseSourceData.TitlePrefix ?? _keywordParser.GetPrimaryLocalTestCaseKeyword(testCaseSourceData.IsDataDriven));
            result.Append(": ");
            result.AppendLine(testCaseSourceData.Title);

            foreach (var testStep in testCaseSourceData.TestSteps)
            {
                result.Append(GetStepText(testStep));
            }

            if (testCaseSourceData.ParamValues.Any() && includeExamples)
                AppendScenarioOutlineExamplesText(result, normalizeParams ? NormalizeParamValues(testCaseSourceData.ParamValues) : testCaseSourceData.ParamValues);
            return result.ToString();
        }

        /// <summary>
        /// A step is its prefix, the indent, the keyword and the text. A doc string is wrapped in
        /// triple quotes, and each inner newline is re-indented by four spaces so that multi-line
        /// content stays aligned. Table arguments use the same four-space indent.
        /// </summary>
        private string GetStepText(TestStepSourceData testStep)
        {
            var result = new StringBuilder(testStep.Prefix ?? "");

            result.Append(Indent);
            result.Append(testStep.Keyword);
            result.AppendLine(ReplaceParameter(testStep.Text));

            if (testStep.DocStringArgument != null)
            {
                result.AppendLine("    \"\"\"");
                result.Append("    ");
                result.AppendLine(ReplaceParameter(testStep.DocStringArgument).Replace("\n", "\n    "));
                result.AppendLine("    \"\"\"");
            }

            if (testStep.TableArgument != null)
            {
                AppendTable(testStep.TableArgument, result, "    ");
            }

            return result.ToString();
        }

        /// <summary>
        /// The header comes from the first parameter set's keys, and each row looks values up by
        /// those names, so cells stay under the right column. The caller guarantees at least one
        /// set.
        /// </summary>
        private static void AppendScenarioOutlineExamplesText(StringBuilder result, TestCaseParameters[] paramValues)
        {
            result.AppendLine("Examples:");

            var table = new List<string[]>();
            table.Add(paramValues[0].Keys.ToArray());
            table.AddRange(paramValues.Select(pv => table[0].Select(columnName => pv[columnName]).ToArray()));
            AppendPlainTable(table.ToArray(), result, null);
        }

        public static string ReplaceParameter(ParameterizedText parameterizedText)
        {
            return string.Join("",
                parameterizedText.Parts.Select(p => p.IsParameter ? ("<" + p.ParameterName + ">") : p.LiteralText));
        }

        private static void AppendTable(IEnumerable<ParameterizedText[]> table, StringBuilder result,
                                        string indent = null)
        {
            AppendPlainTable(table.Select(r => r.Select(ReplaceParameter).ToArray()).ToArray(), result, indent);
        }

        /// <summary>
        /// An empty table or an empty first row writes nothing.
        /// </summary>
        private static void AppendPlainTable(string[][] plainTable, StringBuilder result,
                                                                string indent = null)
        {
            if (plainTable.Length == 0 || plainTable[0].Length == 0)
                return;

            indent = indent ?? Indent;

            // Each column is as wide as its longest cell in any row: cells "a" and "abc" give
            // width 3, written "| a   |" and "| abc |".
            var columnWidths = Enumerable.Range(0, plainTable[0].Length)
                                         .Select(i => plainTable.Max(r => r[0 + i].Length)).ToArray();
            foreach (var row in plainTable)
            {
                result.Append(indent);
                result.Append("|");

                for (int colIndex = 0; colIndex < row.Length; colIndex++)
                {
                    string text = row[colIndex];
                    result.Append(' ');
                    result.Append(text);
                    result.Append(' ', columnWidths[colIndex] - text.Length);
                    result.Append(" |");
                }

                result.AppendLine();
            }
        }

        /// <summary>
        /// Rebuilds each parameter set ordered by parameter name, so the Examples column order does
        /// not depend on the order in the source.
        /// </summary>
        private TestCaseParameters[] NormalizeParamValues(TestCaseParameters[] paramValues)
        {
            if (!paramValues.Any())
                return paramValues;
            return paramValues.Select(pv =>
                new TestCaseParameters(pv.SafeOrderBy(p => p.ParameterName))).ToArray();
        }
    }
}
