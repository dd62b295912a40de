/*
 * Turns parsed Gherkin steps into test case step data whose text is HTML. FormatStep gets the HTML
 * from FormatStepTitle and stores it either as the action or, for Then steps when configured, as
 * the expected result. A step title is a paragraph with the bold keyword and escaped text. It is
 * followed by any data table, rendered either as an HTML table or as a pipe-aligned plain-text
 * block inside pre, and then by any doc string. Parameters are written as @ followed by the
 * escaped name. FormatParameterListStep builds a separate step that lists how source parameters
 * map to test case parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.TfsIntegration;
using System.Text;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Parsing;

namespace BelroDor.AzureDevOps.Synchronization;

public class TestCaseFormatter
{
    public const string ParameterListStepPrefix = "Parameters:";

    private readonly bool _useExpectedResultForThenSteps;
    private readonly bool _synchronizeDataTableAsPlainText;
    private readonly bool _prefixTitle;

    /// <summary>
    /// Reads the three flags from settings; the internal constructor defaults to no expected
    /// results for Then steps, HTML tables and prefixed titles.
    /// </summary>
    public TestCaseFormatter(SyncSettings settings)
        : this(settings.UseExpectedResultForThenSteps, settings.SynchronizeDataTableAsPlainText, settings.PrefixTitle)
    {
    }

    internal TestCaseFormatter(bool useExpectedResultForThenSteps = false,
        bool synchronizeDataTableAsPlainText = false,
        bool prefixTitle = true)
    {
        _useExpectedResultForThenSteps = useExpectedResultForThenSteps;
        _synchronizeDataTableAsPlainText = synchronizeDataTableAsPlainText;
        _prefixTitle = prefixTitle;
    }

    public string FormatTestCaseTitle(string keyword, string scenarioName)
    {
        // Example: keyword "Scenario" and name "Login" give "Scenario: Login"; a null or empty
        // keyword, or prefixing turned off, returns the name alone.
        if(_prefixTitle && !string.IsNullOrEmpty(keyword))
        {
            return keyword+": "+scenarioName;
        }
        return scenarioName;
    }

    public TestStepData FormatStep(TestStepSourceData testStepSourceData)
    {
        var htmlString = FormatStepTitle(testStepSourceData);

        var testStepData = new TestStepData();
        // Only a step whose IsThenStep is true goes to the expected result, and only when that
        // setting is on; every other step becomes an action with a title.
        if(testStepSourceData.IsThenStep == true && _useExpectedResultForThenSteps)
        {
            testStepData.HtmlExpectedResult = htmlString;
            testStepData.ExpectedResultStep = testStepSourceData;
        }
        else
        {
            testStepData.HtmlTitle = htmlString;
            testStepData.ActionStep = testStepSourceData;
        }

        return testStepData;
    }

    public HtmlString FormatStepTitle(TestStepSourceData step)
    {
        var text = new StringBuilder();
        text.Append("<p>");
        text.Append(step.Prefix ?? "");
        text.Append("<b>" + step.Keyword + "</b>");

        AppendTextWithParameterReplacements(step.Text, text);
        text.Append("</p>");

        if (step.TableArgument != null)
        {
            if (_synchronizeDataTableAsPlainText)
                AppendDataTableAsPainText(text, step.TableArgument);
            else
                AppendDataTable(text, step.TableArgument);
        }
        // The object cast makes this a plain reference check against null, bypassing any equality
        // operator ParameterizedText may define.
        if ((object)step.DocStringArgument != null)
            AppendDocString(text, step.DocStringArgument);
        return new HtmlString(text.ToString());
    }

    public TestStepData FormatParameterListStep(TestCaseParameterDefinition[] parameterDefinitions)
    {
        // Example: definitions user→p1 and pass→p2 give the HTML "<p><b>Parameters:</b> user =
        // @p1, pass = @p2</p>", while the parameterized text holds the parts "user = ", p1, "pass
        // = ", p2 with no comma separators.
        var paramDescription = string.Join(", ",
            parameterDefinitions.Select(pd => pd.SourceParameterName + " = @" + pd.ParameterName)
            );
        var htmlString = "<p><b>" + ParameterListStepPrefix + "</b> " + paramDescription + "</p>";
        var paramDescriptionText = new ParameterizedText(
            parameterDefinitions.SelectMany(pd => new[] {ParameterizedTextPart.Literal(pd.SourceParameterName + " = "), ParameterizedTextPart.Parameter(pd.ParameterName)}).ToArray()
            );

        var testStepData = new TestStepData();
        testStepData.HtmlTitle = new HtmlString(htmlString);
        testStepData.ActionStep = new TestStepSourceData()
        {
            Prefix = ParameterListStepPrefix,
            Text = paramDescriptionText,
        };

        return testStepData;
    }

    private void AppendDataTableAsPainText(StringBuilder text, ParameterizedText[][] stepTableArgument)
    {
        var plainTextTable = GetPlainTextTable(stepTableArgument, "");
        AppendDocString(text, plainTextTable);
    }

    public static ParameterizedText GetPlainTextTable(ParameterizedText[][] dataTable, string indent)
    {
        // An empty table, or one whose first row has no cells, becomes empty text.
        if(dataTable.Length == 0 || dataTable[0].Length == 0)
            return new ParameterizedText("");

        // The column count comes from the first row, and each column width is the largest
        // QuotedLength of that column across all rows, header included.
        var maxColumnLengths = Enumerable.Range(0, dataTable[0].Length).Select(i => dataTable.Max(r => QuotedLength(r[i]))).ToArray();

        var parts = new List<ParameterizedTextPart>();
        foreach (var dataRow in dataTable)
        {
            parts.Add(ParameterizedTextPart.Literal(indent + "|"));
            for (int i = 0; i < dataRow.Length; i++)
            {
                var cell = dataRow[i];
                // padding
                parts.Add(ParameterizedTextPart.Literal(" "));
                parts.AddRange(cell.Parts);
                // Example: with a column width of 5 and cell "ab" (length 2), three spaces plus "
                // |" follow the cell, giving "| ab    |".
                parts.Add(ParameterizedTextPart.Literal(new string(' ', maxColumnLengths[i] - QuotedLength(cell)) + " |"));
            }
            parts.Add(ParameterizedTextPart.Literal(Environment.NewLine));
        }

        // clean up to minimize diffs with remote tables
        // - join subsequent literal parts
        var stack = new Stack<ParameterizedTextPart>();
        foreach (var part in parts)
        {
            if (!part.IsParameter && stack.Count > 0 && !stack.Peek().IsParameter)
                stack.Push(ParameterizedTextPart.Literal(stack.Pop().LiteralText + part.LiteralText));
            else
                stack.Push(part);
        }

        return new ParameterizedText(stack.Reverse().ToArray());
    }

    private void AppendDataTable(StringBuilder text, ParameterizedText[][] tableArgument)
    {
        // The first row is written as italic header cells and every later row as plain data cells.
        text.Append("<table border=1>");
        var firstRow = true;
        foreach (var row in tableArgument)
        {
            text.Append("<tr>");
            foreach (var cell in row)
            {
                text.Append(firstRow ? "<th><i>" : "<td>");
                AppendTextWithParameterReplacements(cell, text);
                text.Append(firstRow ? "</i></th>" : "</td>");
            }
            text.Append("</tr>");
            firstRow = false;
        }
        text.Append("</table>");
    }

    private void AppendDocString(StringBuilder text, ParameterizedText docStringArg)
    {
        text.Append("<pre>");
        // Trailing whitespace of the doc string is trimmed before it goes into the pre block.
        AppendTextWithParameterReplacements(docStringArg.TrimEnd(), text);
        text.Append("</pre>");
    }

    private void AppendTextWithParameterReplacements(ParameterizedText text, StringBuilder result)
    {
        text = VstsCompatibility.AddWhitespacesWhenParameterIsAtTextBoundary(text);
        // The flag is true at the start and after each literal, and false only right after a
        // parameter. A space is therefore added only to a literal that directly follows a
        // parameter and does not begin with whitespace. Example: parameter user then "logs in"
        // gives "@user logs in". Empty literals never get the space.
        bool isAtLineStart = true;
        foreach(var textPart in text.Parts)
        {
            if (textPart.IsParameter)
            {
                result.Append("@");
                result.Append(TestCaseStepEscaping.EscapeParameterName(textPart.ParameterName));
            }
            else
            {
                if (!isAtLineStart && textPart.LiteralText.Length > 0 && !Char.IsWhiteSpace(textPart.LiteralText[0]))
                    result.Append(" ");
                AppendEscapedText(textPart.LiteralText, result);
            }

            isAtLineStart = !textPart.IsParameter;
        }
    }

    private void AppendEscapedText(string text, StringBuilder result)
    {
        result.Append(TestCaseStepEscaping.EscapeStepText(text));
    }

    internal static int QuotedLength(ParameterizedText parameterizedText)
    {
        // A parameter counts as its name length plus one for the @ sign and a literal counts as
        // its text length, which lets plain-text table columns line up with the rendered width.
        return parameterizedText.Parts.Sum(p => p.IsParameter ? p.ParameterName.Length + 1 : p.LiteralText.Length);
    }
}
