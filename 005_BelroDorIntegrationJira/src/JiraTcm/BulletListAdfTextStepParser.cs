/*
 * Converts test steps and their parameter table between Atlassian Document Format content and the
 * sync model, in both directions. ParseSteps reads the first ordered list, and
 * ParseTestCaseParameters reads the first table, taking column names from its first row.
 * FormatStepsAndParameters builds the same layout back, using GetStepText for each list item. Step
 * text, doc strings and table cells all pass through ParameterizedText, so {name} placeholders are
 * split out on reading and written back in braces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using BelroDor.Analyzing;
using BelroDor.Integration.Jira.RestApi.Models.Adf;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;
using static BelroDor.Synchronization.TestCaseFormatter;

namespace BelroDor.Integration.Jira.JiraTcm;

public class BulletListAdfTextStepParser
{
    /// <summary>
    /// The group is lazy, so it stops at the first closing brace: "{a}{b}" gives two references, a
    /// and b, not one spanning both.
    /// </summary>
    private static readonly Regex ParameterRefRe = new("\\{(?<name>.*?)\\}");

    /// <summary>
    /// Returns an empty array when there is no ordered list or the first one has no list items.
    /// Each list item yields exactly one step, in list order.
    /// </summary>
    public static TestStepData[] ParseSteps(AdfText customStepsFieldsValue, IKeywordParser keywordParser)
    {
        AdfDocument adfDoc = customStepsFieldsValue.Document;

        AdfBlockNode orderedList = adfDoc.GetBlockContentOf("orderedList").FirstOrDefault();
        if (orderedList == null)
            return Array.Empty<TestStepData>();

        var stepNodes = orderedList.GetBlockContentOf("listItem").Select((n, i) => (node: n, index: i + 1)).ToArray();
        if (!stepNodes.Any())
            return Array.Empty<TestStepData>();

        var steps = new List<TestStepData>();
        foreach (var stepNode in stepNodes)
        {
            string keyword = null;
            string prefix = null;
            ParameterizedText actionText = null;
            ParameterizedText docStringText = null;
            ParameterizedText[][] tableArgument = null;

            bool isKeywordInvalid = false;
            // Only the first paragraph of an item is parsed as the step line, because later ones
            // find actionText already set. Block types other than paragraph and code block are
            // ignored.
            foreach (var item in stepNode.node.Content.OfType<AdfBlockNode>())
            {
                if (item.Type == "paragraph" && actionText == null)
                {
                    string stepTextWithPrefix = GetText(item);
                    // A missing keyword does not drop the step; the step is still built and only
                    // flagged through IsInvalid.
                    bool keywordExists = keywordParser.TryParseStepKeyword(stepTextWithPrefix, out keyword, out string text, out prefix);
                    isKeywordInvalid |= !keywordExists;
                    actionText = ParseParametrizedText(text);
                }
                else if (item.Type == "codeBlock")
                {
                    string docStringContent = GetText(item);
                    // A code block that looks like a pipe table becomes the table argument; any
                    // other code block becomes the doc string.
                    if (!ParsePlainTextTable(docStringContent, out tableArgument))
                        docStringText = ParseParametrizedText(docStringContent);
                }
            }

            TestStepData step = new TestStepData()
            {
                ActionStep = new TestStepSourceData()
                {
                    IsInvalid = isKeywordInvalid,
                    Keyword = keyword,
                    Prefix = prefix,
                    Text = actionText,
                    DocStringArgument = docStringText,
                    TableArgument = tableArgument,
                }
            };
            steps.Add(step);
        }

        return steps.ToArray();
    }

    private static bool ParsePlainTextTable(string tableText, out ParameterizedText[][] table)
    {
        // Multiline makes ^ and $ match at each line, so one line that starts and ends with a
        // pipe, such as "  | a | b |", is enough.
        if (!Regex.IsMatch(tableText, @"^\s*\|.*\|\s*$", RegexOptions.Multiline))
        {
            table = null;
            return false;
        }

        // rowRe takes each line from its first pipe up to the line break, leaving out any carriage
        // return. cellRe yields the text before each later pipe, so "| a | b |" gives cells "a"
        // and "b", and text after the last pipe is dropped.
        var rowRe = new Regex(@"\|(?<row>.*?)\r?\n", RegexOptions.IgnoreCase);
        var cellRe = new Regex(@"(?<cell>[^\|]*)\|", RegexOptions.IgnoreCase);
        // We need to add a new line at the end since the regexes require it to be present
        table = ParseTable(tableText + Environment.NewLine, rowRe, cellRe);
        return table != null;
    }

    private static ParameterizedText[][] ParseTable(string tableText, Regex rowRe, Regex cellRe)
    {
        var tableRows = new List<List<ParameterizedText>>();

        foreach (Match m in rowRe.Matches(tableText))
        {
            string row = m.Groups["row"].Value;
            var rowData = cellRe.Matches(row).OfType<Match>().Select(m => m.Groups["cell"].Value.Trim())
                .Select(ParseParametrizedText).ToList();
            tableRows.Add(rowData);
        }

        if (tableRows.Count == 0)
            return null;

        // Short rows are padded on the right to the widest row: with a three-cell header, the row
        // "| x |" becomes x, "", "".
        int columnCount = tableRows.Max(r => r.Count);
        foreach (var row in tableRows.Where(r => r.Count < columnCount))
        {
            while (row.Count < columnCount)
                row.Add(new ParameterizedText(string.Empty));
        }

        return tableRows.Select(r => r.ToArray()).ToArray();
    }

    private static ParameterizedText ParseParametrizedText(string text)
    {
        return ParameterizedText.Parse(text, ParameterRefRe);
    }

    /// <summary>
    /// Returns null, not an empty array, when the input is null, there is no table, or it has no
    /// rows; a header-only table gives an empty array.
    /// </summary>
    public static TestCaseDataRow[] ParseTestCaseParameters(AdfText customStepsFieldsValue)
    {
        if (customStepsFieldsValue == null)
            return null;
        AdfDocument adfDoc = customStepsFieldsValue.Document;

        AdfBlockNode table = adfDoc.GetBlockContentOf("table").FirstOrDefault();
        if (table == null)
            return null;

        AdfBlockNode[] rows = table.GetBlockContentOf("tableRow").ToArray();
        if (!rows.Any())
            return null;

        List<TestCaseDataRow> paramValues = new List<TestCaseDataRow>();

        AdfBlockNode headerRow = rows.First();
        // The first row's cells supply the parameter names. Later rows are matched to them by
        // position, and cells past the last name are not read.
        var columns = headerRow.Content.Select(h => h.ToString().Trim()).ToArray();

        foreach (AdfBlockNode row in rows.Skip(1))
        {
            // A row shorter than the header simply yields fewer values.
            paramValues.Add(new TestCaseDataRow(row.Content.Take(columns.Length).Select((c, i) => 
                new TestCaseDataRowValue(columns[i], c.ToString().Trim())).ToArray()));
        }

        return paramValues.ToArray();
    }

    /// <summary>
    /// Only the Text values are joined, with no separator, so marks such as bold are lost and split
    /// runs like "Giv" and "en" rejoin as "Given".
    /// </summary>
    internal static string GetText(AdfBlockNode node)
    {
        var textNodes = node.GetContentOf("text").OfType<AdfInlineNode>();
        return string.Join("", textNodes.Select(il => il.Text));
    }

    /// <summary>
    /// A step's action and its expected result each become a separate list item. An empty list is
    /// left out of the document, and the table is added only for a non-empty parameter array.
    /// </summary>
    public static AdfText FormatStepsAndParameters(TestStepData[] steps, TestCaseDataRow[] paramValues)
    {
        var adfStepList = new AdfBlockNode()
        {
            Type = "orderedList",
        };
        foreach (TestStepData testStep in steps)
        {
            if (testStep.ActionStep != null)
            {
                List<AdfNode> actionStepNodes = GetStepText(testStep.ActionStep);
                AddStepNode(actionStepNodes);
            }
            
            if (testStep.ExpectedResultStep != null)
            {
                List<AdfNode> expectedResultStepNodes = GetStepText(testStep.ExpectedResultStep);
                AddStepNode(expectedResultStepNodes);
            }
        }

        var adfDoc = new AdfDocument { Content = [] };
        if (adfStepList.Content.Any())
            adfDoc.Content.Add(adfStepList);

        if (paramValues != null && paramValues.Length > 0)
        {
            // Column names come from the first row's keys alone. Every row, the first included, is
            // written under the header row, and a null value becomes an empty cell.
            string[] paramNames = paramValues[0].Keys.ToArray();
            var adfTable = new AdfBlockNode()
            {
                Type = "table",
                Content = new List<AdfNode>
                {
                    new AdfBlockNode()
                    {
                        Type = "tableRow",
                        Content = paramNames
                            .Select(c => new AdfBlockNode()
                            {
                                Type = "tableHeader",
                                Content = [AdfBlockNode.CreatePlainTextParagraph(c, "strong")],
                            })
                            .Cast<AdfNode>()
                            .ToList()
                    }
                }
            };

            foreach (TestCaseDataRow dataRow in paramValues)
            {
                adfTable.Content.Add(new AdfBlockNode()
                {
                    Type = "tableRow",
                    Content = paramNames
                        .Select(c => new AdfBlockNode()
                        {
                            Type = "tableCell",
                            Content = [AdfBlockNode.CreatePlainTextParagraph(dataRow[c]?.ToString() ?? "")]
                        })
                        .Cast<AdfNode>()
                        .ToList()
                });
            }

            adfDoc.Content.Add(adfTable);
        }

        return new AdfText(adfDoc);

        void AddStepNode(List<AdfNode> nodes)
        {
            var adfStep = new AdfBlockNode()
            {
                Type = "listItem",
                Content = nodes
            };
            adfStepList.Content.Add(adfStep);
        }
    }

    /// <summary>
    /// The paragraph holds the prefix plus a space, the keyword in bold, then the action text, each
    /// as its own text node. A null prefix or keyword is left out, and a doc string wins over a
    /// table when both are set.
    /// </summary>
    private static List<AdfNode> GetStepText(TestStepSourceData step)
    {
        var result = new List<AdfNode>();
        var stepTextNode = new AdfBlockNode
        {
            Type = "paragraph",
        };

        if (step.Prefix != null)
            stepTextNode.Content.Add(new AdfInlineNode()
            {
                Type = "text",
                Text = step.Prefix + " ",
            });
        if (step.Keyword != null)
            stepTextNode.Content.Add(new AdfInlineNode()
            {
                Type = "text",
                Text = step.Keyword,
                Marks = new List<AdfMark>
                {
                    new AdfMark()
                    {
                        Type = "strong"
                    }
                }
            });
        stepTextNode.Content.Add(new AdfInlineNode()
        {
            Type = "text",
            Text = GetParametrizedTextString(step.Text),
        });
        result.Add(stepTextNode);
        if (step.DocStringArgument != null)
        {
            var docStringTextNode = new AdfBlockNode
            {
                Type = "codeBlock",
            };
            docStringTextNode.Content.Add(new AdfInlineNode()
            {
                Type = "text",
                Text = GetParametrizedTextString(step.DocStringArgument),
            });
            result.Add(docStringTextNode);
        }
        else if (step.TableArgument != null)
        {
            var tableArgumentTextNode = new AdfBlockNode
            {
                Type = "codeBlock",
            };
            tableArgumentTextNode.Content.Add(new AdfInlineNode()
            {
                Type = "text",
                Text = GetParametrizedTextString(GetPlainTextTable(step.TableArgument, "")).TrimEnd(),
            });
            result.Add(tableArgumentTextNode);
        }

        return result;
    }


    private static string GetParametrizedTextString(ParameterizedText parameterizedText)
    {
        // Parameter parts are written back as {name} and literal parts as they are: "Hello ",
        // parameter user and "!" give "Hello {user}!".
        return string.Join("", parameterizedText.Parts.Select(p => p.IsParameter ? $"{{{p.ParameterName}}}" : p.LiteralText));
    }
}
