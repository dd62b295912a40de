/*
 * Renders one Gherkin step, with an optional doc string or table argument, as indented text,
 * turning @name parameters into <name> placeholders; AppendTable also formats example tables for
 * TestCaseSourceData.
 */
namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    public class TestStepSourceData
    {
        public const string Indent = "  ";

        public bool IsExpectedResult { get; set; }

        public string Prefix { get; set; }

        public string Keyword { get; set; }

        public string Text { get; set; }

        public string DocStringArgument { get; set; }

        public string[][] TableArgument { get; set; }

        public bool IsValid { get; set; } = true;

        public override string ToString()
        {
            // Keyword is followed directly by the text with no separator, so any space must be
            // part of Keyword; a null Prefix counts as empty.
            var result = new StringBuilder(Prefix ?? string.Empty);
            result.Append(Indent);
            result.Append(Keyword);
            result.AppendLine(ReplaceParameter(Text));
            if (DocStringArgument != null)
            {
                result.AppendLine("    \"\"\"");
                result.Append("    ");
                // Each line break inside the doc string is followed by four spaces, keeping all
                // lines under the opening quotes.
                result.AppendLine(ReplaceParameter(DocStringArgument).Replace("\n", "\n    "));
                result.AppendLine("    \"\"\"");
            }

            if (TableArgument != null)
            {
                AppendTable(TableArgument, result, "    ");
            }

            return result.ToString();
        }

        private static string ReplaceParameter(string text)
        {
            // "log in as @user_1" becomes "log in as <user_1>".
            var regex = new Regex("@(?<name>[a-zA-Z_0-9]+)");
            return regex.Replace(text, match => "<" + match.Groups["name"].Value + ">");
        }

        public static void AppendTable(IEnumerable<string[]> table, StringBuilder result, string indent = null, bool handleOutlineParams = true)
        {
            string[][] examplesTable = handleOutlineParams ? table.Select(r => r.Select(ReplaceParameter).ToArray()).ToArray() : table.ToArray();

            if (examplesTable.Length == 0 || examplesTable[0].Length == 0)
                return;

            indent = indent ?? Indent;
            // Widths come from the first row's cell count, so a shorter row throws here. Rows
            // ["a","bb"] and ["ccc","d"] give widths 3 and 2 and lines "| a   | bb |" and "| ccc |
            // d  |" after the indent.
            int[] maxWidths = Enumerable.Range(0, examplesTable[0].Length).Select(i => examplesTable.Max(r => r[i].Length)).ToArray();

            foreach (var exampleRow in examplesTable)
            {
                result.Append(indent);
                result.Append("|");
                for (int i = 0; i < exampleRow.Length; i++)
                {
                    string value = exampleRow[i];
                    result.Append(' ');
                    result.Append(value);
                    result.Append(' ', maxWidths[i] - value.Length);
                    result.Append(" |");
                }

                result.AppendLine();
            }
        }
    }
}
