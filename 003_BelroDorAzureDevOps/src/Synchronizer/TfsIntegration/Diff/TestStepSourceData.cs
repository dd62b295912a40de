/*
 * Models one scenario step and renders it as Gherkin text, turning @name placeholders into <name>
 * and adding an optional doc string or data table. AppendTable also renders scenario Examples,
 * padding each column to its widest cell.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff
{
    public class TestStepSourceData
    {
        public const string Indent = "  ";
        public bool IsInvalid { get; set; }
        public string Prefix { get; set; }
        public string Keyword { get; set; }
        public string Text { get; set; }
        [JsonIgnore]
        public bool? IsThenStep { get; set; }
        [JsonIgnore]
        public bool? IsExpectedResult { get; set; }
        public string DocStringArgument { get; set; }
        public string[][] TableArgument { get; set; }

        public override string ToString()
        {
            // Prefix, a two-space indent, Keyword and Text go on one line, and any doc string or
            // table below is indented four spaces.
            StringBuilder result = new StringBuilder(Prefix ?? "");
            result.Append(Indent);
            result.Append(Keyword);
            result.AppendLine(ReplaceParameter(Text));
            if (DocStringArgument != null)
            {
                result.AppendLine("    \"\"\"");
                result.Append("    ");
                // Each newline inside the doc string is followed by four spaces, so every line
                // stays indented.
                result.AppendLine(ReplaceParameter(DocStringArgument).Replace("\n", "\n    "));
                result.AppendLine("    \"\"\"");
            }
            if (TableArgument != null)
                AppendTable(TableArgument, result, "    ");
            return result.ToString();
        }

        private static string ReplaceParameter(string text)
        {
            var regex = new Regex("@(?<name>[a-zA-Z_0-9]+)");
            // Example: "@user logs in" becomes "<user> logs in". A name is made of ASCII letters,
            // digits and underscores.
            return regex.Replace(text, match => "<" + match.Groups["name"].Value + ">");
        }

        public static void AppendTable(IEnumerable<string[]> table, StringBuilder result, string indent = null, bool handleOutlineParams = true)
        {
            var examplesTable = handleOutlineParams
                ? table.Select(r => r.Select(ReplaceParameter).ToArray()).ToArray()
                : table.ToArray();

            // An empty table, or one whose first row has no cells, writes nothing.
            if (examplesTable.Length == 0 || examplesTable[0].Length == 0)
                return;
            indent = indent ?? TestStepSourceData.Indent;
            // Widths are computed for the first row's column count, so every row must have exactly
            // that many cells.
            var columnWidth = Enumerable.Range(0, examplesTable[0].Length)
                .Select(i => examplesTable.Max(r => r[i].Length)).ToArray();
            foreach (var exampleRow in examplesTable)
            {
                result.Append(indent);
                result.Append("|");
                for (int i = 0; i < exampleRow.Length; i++)
                {
                    var value = exampleRow[i];
                    result.Append(' ');
                    result.Append(value);
                    // Pads each cell to its column width. Example: rows [a, bb] and [ccc, d] give
                    // widths 3 and 2 and the lines "| a   | bb |" and "| ccc | d  |".
                    result.Append(' ', columnWidth[i] - value.Length);
                    result.Append(" |");
                }

                result.AppendLine();
            }
        }
    }
}
