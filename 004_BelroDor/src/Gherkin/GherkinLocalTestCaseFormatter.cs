/*
 * Turns test case sync data back into Gherkin text: a tag line, a heading, indented steps with doc
 * strings and tables, and an examples table for data-driven cases. Parameters are written as
 * <name>, whether they come from parameterized parts or from @name tokens in plain text.
 * ToTraceString puts lists of links and attached files in front of the scenario text. Tables are
 * aligned by padding each column to its widest escaped cell.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BelroDor.Analyzing;
using BelroDor.Parsing;
using BelroDor.Utils;

namespace BelroDor.Gherkin;

public class GherkinLocalTestCaseFormatter : ILocalTestCaseFormatter
{
    public const string Indent = "  ";
    /// <summary>
    /// Supplies the localized heading and examples keywords, and the background keywords when it is
    /// a GherkinKeywordParser.
    /// </summary>
    private readonly IKeywordParser _keywordParser;

    public GherkinLocalTestCaseFormatter(IKeywordParser keywordParser)
    {
        _keywordParser = keywordParser;
    }

    public string ToTraceString(ArtifactSyncData artifactSyncData)
    {
        var result = new StringBuilder();

        if (artifactSyncData.Links.Any())
        {
            result.AppendLine("Links:");

            foreach (var link in artifactSyncData.Links)
            {
                result.AppendLine($"- {link.WorkItemIdentifier} ({link.Type})");
            }
        }

        if (artifactSyncData.AttachedFiles.Any())
        {
            result.AppendLine("Attached files:");

            foreach (var attachedFileData in artifactSyncData.AttachedFiles)
            {
                result.AppendLine($"- {attachedFileData.Name}");
            }
        }

        result.Append(GetScenarioText(artifactSyncData, includeExamples: true));
        return result.ToString();
    }

    protected virtual void AppendKeyword(StringBuilder result, string? keyword)
    {
        if (keyword != null)
        {
            result.Append(keyword);
        }
    }

    public string GetScenarioText(ArtifactSyncData artifactSyncData, bool includeExamples, string[]? excludeTags = null, bool excludeBackground = false)
    {
        var result = new StringBuilder();

        var tags = artifactSyncData.Tags;
        if (excludeTags != null)
        {
            // Except also removes duplicate tags, because it returns distinct elements.
            tags = tags.Except(excludeTags).ToArray();
        }

        if (tags.Any())
        {
            // Tags are sorted, nulls are dropped, and each tag gets an "@" prefix, all on one
            // line.
            var tagsText = string.Join(" ", tags.SafeOrderBy()
                .Where(t => t != null)
                .Select(t => "@" + t));
            if (!string.IsNullOrWhiteSpace(tagsText))
            {
                result.AppendLine(tagsText);
            }
        }

        // TitlePrefix is used when it is set. Otherwise the keyword parser picks the heading
        // according to whether the case is data-driven.
        AppendKeyword(result, artifactSyncData.TitlePrefix ?? _keywordParser.GetPrimaryLocalTestCaseKeyword(artifactSyncData.IsDataDriven));
        result.Append(": ");
        result.AppendLine(artifactSyncData.Title);

        foreach (var step in artifactSyncData.TestSteps)
        {
            if (excludeBackground && IsBackgroundStep(step))
                continue;
            result.Append(GetStepText(step));
        }

        if (artifactSyncData.ParamValues.Any() && includeExamples)
        {
            AppendScenarioOutlineExamplesText(result, artifactSyncData.ParamValues);
        }

        return result.ToString();
    }

    public string GetScenarioOutlineExamplesText(TestCaseDataRow[] paramValues, string[]? header = null)
    {
        // With no rows and no header there is nothing to write. With a header and no rows, only
        // the header row is written.
        if (paramValues.Length == 0 && header == null)
        {
            return string.Empty;
        }

        var result = new StringBuilder();
        AppendScenarioOutlineExamplesText(result, paramValues, header);
        return result.ToString();
    }

    private void AppendScenarioOutlineExamplesText(StringBuilder result, TestCaseDataRow[] paramValues, string[]? header = null)
    {
        // Without a header, the first row's parameter names are used, so at least one row is
        // required; both callers ensure this. Each row is laid out in header order, and a
        // parameter the row lacks gives an empty cell.
        header ??= paramValues[0].ParameterNames.ToArray();
        AppendKeyword(result, _keywordParser.GetPrimaryLocalTestCaseParametersKeyword());
        result.AppendLine(":");
        var table = new List<string[]> { header };
        table.AddRange(paramValues.Select(pv => header.Select(parameterName => pv.TryGetValue(parameterName, out var value) ? value : "").ToArray()));
        AppendPlainTextTable(table.ToArray(), result);
    }

    public bool IsBackgroundStep(TestCaseStepSyncData step)
    {
        if (step.Prefix != null && _keywordParser is GherkinKeywordParser gherkinKeywordParser)
            return gherkinKeywordParser.GetBackgroundKeywords().Contains(step.Prefix.TrimEnd(':', ' '));
        return false;
    }

    public string GetStepText(TestCaseStepSyncData step, bool includePrefix = true)
    {
        var result = new StringBuilder();
        result.Append(Indent);
        if (step.Prefix != null && includePrefix)
        {
            result.Append(step.Prefix);
        }
        AppendKeyword(result, step.Keyword);
        result.AppendLine(ReplaceParameter(step.Text));
        if (step.DocStringArgument != null)
        {
            AppendDocString(step, result);
        }
        if (step.TableArgument != null)
        {
            // Step tables are indented four spaces, two more than the steps.
            AppendTable(step.TableArgument, result, indent: $"{Indent}  ");
        }
        return result.ToString();
    }

    protected virtual void AppendDocString(TestCaseStepSyncData step, StringBuilder result)
    {
        // Each line break gets four spaces so every line aligns with the first, which is indented
        // by two Indents below. If the text contains """, ``` is used as the delimiter so the
        // content cannot close the block early.
        var docString = ReplaceParameter(step.DocStringArgument).Replace("\n", $"\n{Indent}  ");
        var sep = docString.Contains("\"\"\"")
        ? "```"
        : "\"\"\"";
        result.AppendLine($"{Indent}{Indent}{sep}");
        result.Append($"{Indent}{Indent}");
        result.AppendLine(docString);
        result.AppendLine($"{Indent}{Indent}{sep}");
    }

    public static string ReplaceParameter(ParameterizedText parameterizedText)
    {
        return string.Join("", parameterizedText.Parts.Select(p => p.IsParameter ? $"<{p.ParameterName}>" : p.LiteralText));
    }

    public static string ReplaceParameter(string text)
    {
        var regex = new Regex(@"@(?<name>[a-zA-Z_0-9]+)");
        // Example: "user @login_2 exists" becomes "user <login_2> exists". Only letters, digits
        // and underscores count as part of a name.
        return regex.Replace(text, match => "<" + match.Groups["name"].Value + ">");
    }

    private static void AppendTable(IEnumerable<ParameterizedText[]> table, StringBuilder result, string? indent = null)
    {
        AppendPlainTextTable(table.Select((r => r.Select(ReplaceParameter).ToArray())).ToArray(), result, indent);
    }

    private static void AppendPlainTextTable(string[][] plainTextTable, StringBuilder result, string? indent = null)
    {
        if (plainTextTable.Length == 0 || plainTextTable[0].Length == 0)
        {
            return;
        }
        indent ??= Indent;

        // Widths are measured after escaping, per column of the first row. Example: rows
        // ["a","bb"] and ["ccc","d"] give widths [3,2] and print "| a   | bb |" and "| ccc | d
        // |".
        var maxCellWidths = Enumerable.Range(0, plainTextTable[0].Length).Select(i => plainTextTable.Max(r => EscapeCell(r[i]).Length)).ToArray();

        foreach (var row in plainTextTable)
        {
            result.Append(indent);
            result.Append("|");
            for (var i = 0; i < row.Length; i++)
            {
                var cell = EscapeCell(row[i]);
                result.Append(' ');
                result.Append(cell);
                result.Append(' ', maxCellWidths[i] - cell.Length);
                result.Append(" |");
            }
            result.AppendLine();
        }
    }

    /// <summary>
    /// Pipes are escaped and newlines become a literal \n, so a cell stays on one table line;
    /// carriage returns are removed.
    /// </summary>
    internal static string EscapeCell(string cell) => cell.Replace("|", @"\|").Replace("\n", @"\n").Replace("\r", "");
}
