/*
 * Matches SpecFlow/Reqnroll xUnit results to Gherkin scenarios and recovers the example arguments
 * of outline rows from the reported test names. A result must have a class name ending with the
 * generated feature class suffix and a test name equal to the scenario name. For an outline, the
 * test name must instead be the scenario name followed by an argument list or by ':' and an
 * example name. Argument lists are split with an escape-, quote- and bracket-aware scanner,
 * unquoted and unescaped, and mapped back to the original parameter names. When there is no
 * argument list, the example name is looked up in the outline's Examples tables.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Gherkin.Ast;
using BelroDor.Gherkin;
using BelroDor.Parsing;
using BelroDor.SpecFlow;

namespace BelroDor.PublishTestResults.Matchers;

public class XUnitTestRunnerResultMatcher : GherkinTestRunnerResultMatcher
{
    public override string ServiceDescription { get { return "SpecFlow/Reqnroll xUnit"; } }

    public override bool CanProcess(TestRunnerResultMatcherArgs args)
    {
        return
            args.TestFrameworkIdentifier.IndexOf("xunit", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
            //see: https://xunit.net/docs/getting-started/vs2010/visual-studio#test-runner-ids
            args.TestFrameworkIdentifier.IndexOf("30ea7c6e-dd24-4152-a360-1387158cd41d", StringComparison.InvariantCultureIgnoreCase) >= 0;
    }

    protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args)
    {
        // The suffix is '.' plus the identifier form of the feature name plus 'Feature'.
        var classNameSuffix = "." + featureFileSourceDocument.Name.ToIdentifier() + "Feature";

        var scenarioName = scenarioLocalTestCase.Scenario.Name;

        if (scenarioLocalTestCase.IsScenarioOutline)
        {
            // Accepts 'Add(a: 1)' and names whose argument list is cut short with '...' or '···'.
            // The second form, 'Add: <example>', is produced when row tests are not generated.
            var testNameRe = new Regex("^" + Regex.Escape(scenarioName) + @"\(.+(\)|\.\.\.|···)$");
            var disallowRowTestPrefix = scenarioName + ":";
            return
                new MatchResultSelector(
                    $"<className> ends with '{classNameSuffix}' and (<testName> matches '{testNameRe}' or <testName> starts with '{disallowRowTestPrefix}')",
                    tr => (testNameRe.IsMatch(tr.GetTestName()) || tr.GetTestName().StartsWith(disallowRowTestPrefix)) && (tr.ClassName?.EndsWith(classNameSuffix) ?? false));
        }

        return
            new MatchResultSelector($"<className> ends with '{classNameSuffix}' and <testName> is '{scenarioName}'",
                tr => tr.GetTestName() == scenarioName && (tr.ClassName?.EndsWith(classNameSuffix) ?? false));
    }

    /// <summary>
    /// Parsing failures are only logged at verbose level, and null is returned to the caller.
    /// </summary>
    public override IDictionary<string, string> GetInvocationArguments(LocalTestResult testResult, ILocalTestCase localTestCase, ISourceDocument sourceDocument, TestRunnerResultMatcherArgs args)
    {
        var result = ParseInvocationArguments(testResult, localTestCase);
        if (result == null)
            args.Tracer.LogVerbose($"InvocationArguments could not be parsed for '{testResult.GetName()}'");
        return result;
    }

    private Dictionary<string, string> ParseInvocationArguments(LocalTestResult result, ILocalTestCase localTestCase)
    {
        var signature = GetSignature(result, localTestCase);
        // Without a parenthesized signature, the name is treated as 'scenario: example name'.
        if (signature == null)
            return TryParseInvocationArgumentsFromDisallowRowTestsResult(result, localTestCase);

        var parameterList = ParseParamList(signature).ToArray();

        var testCaseParameterDefinitions = localTestCase.ParameterNames ?? Array.Empty<string>();
        // Parameter names in the test name appear in camel-case identifier form, so each one is
        // looked up in the converted list. A found key is replaced by its original parameter name,
        // and a key with no match is kept as written.
        var paramNameMapping = testCaseParameterDefinitions.Select(p => p.ToIdentifierCamelCase()).ToList();
        return parameterList.ToDictionary(
            p =>
            {
                var idx = paramNameMapping.IndexOf(p.Key);
                return idx >= 0 ? testCaseParameterDefinitions[idx] : p.Key;
            },
            p => p.Value);
    }

    private string GetSignature(LocalTestResult result, ILocalTestCase localTestCase)
    {
        var methodNameAndSignature = result.GetName();
        string signature;

        // The argument list is taken from right after the test case name, or else from the first
        // '('.
        if (methodNameAndSignature.StartsWith(localTestCase.Name))
        {
            signature = methodNameAndSignature.Substring(localTestCase.Name.Length);
        }
        else
        {
            var startIndexOfArgs = methodNameAndSignature.IndexOf('(');
            if (startIndexOfArgs < 0)
                return null;
            signature = methodNameAndSignature.Substring(startIndexOfArgs);
        }

        if (!signature.StartsWith("("))
            return null;

        signature = TrimOneAround(signature, '(', ')');
        //XUnit Escaping: see https://github.com/dotnet/xunit/issues/2368

        signature = Regex.Replace(signature ?? "", "(?<escapes>\\\\+)\"\\.\\.\\.,", match =>
            match.Groups["escapes"].Value.Length % 2 == 1 ? match.Value.Substring(1) : match.Value);
        // The ellipsis moves inside the quotes so the value stays closed for splitting: 'a:
        // "xyz"..., b: 1' becomes 'a: "xyz...", b: 1'.
        signature = signature.Replace("\"...,", "...\",");

        return signature;
    }

    private string TrimOneAround(string text, char startChar, char? endChar = null)
    {
        if (text == null)
            return null;
        endChar = endChar ?? startChar;

        // Removes one pair only when both ends match: '"a"' gives 'a', while '"a' and a
        // one-character string are returned unchanged.
        if (text.Length >= 2 && text[0] == startChar && text[text.Length - 1] == endChar)
            return text.Substring(1, text.Length - 2);

        return text;
    }

    /// <summary>
    /// Returns index of the next occurrence of <c>ch</c> or -1.
    /// </summary>
    private int GetNextIndexOf(string text, int startIndex, char ch)
    {
        // A backslash skips the following character. A quote or '[' skips ahead to its closing
        // partner through a recursive scan. When that partner is missing, scanning resumes just
        // after the opening character.
        var escapeChars = new char[] { ch, '"', '\\', '[', ']' };

        do
        {
            var idx = text.IndexOfAny(escapeChars, startIndex);
            if (idx < 0)
                return idx;

            var nextChar = text[idx];
            if (nextChar == ch)
                return idx;
            if (nextChar == '\\')
                startIndex = idx + 2;
            else if (nextChar == '"')
            {
                var endStrIndex = GetNextIndexOf(text, idx + 1, '"');
                startIndex = endStrIndex >= 0 ? endStrIndex + 1 : idx + 1;
            }
            else if (nextChar == '[')
            {
                var endArrIndex = GetNextIndexOf(text, idx + 1, ']');
                startIndex = endArrIndex >= 0 ? endArrIndex + 1 : idx + 1;
            }
            else
                startIndex = idx + 1;
        } while (startIndex < text.Length);

        return -1;
    }

    /// <summary>
    /// Splits on separators outside quotes and brackets: 'a: 1, b: "x,y"' yields 'a: 1' and ' b:
    /// "x,y"'. At least one segment is always yielded, so empty text gives a single empty segment.
    /// </summary>
    private IEnumerable<string> SmartSplit(string text, char ch)
    {
        int startIndex = 0;
        
        var idx = GetNextIndexOf(text, startIndex, ch);
        while (idx >= 0)
        {
            yield return text.Substring(startIndex, idx - startIndex);

            startIndex = idx + 1;
            idx = GetNextIndexOf(text, startIndex, ch);
        }
        yield return text.Substring(startIndex);
    }

    private IEnumerable<KeyValuePair<string, string>> ParseParamList(string parameterList)
    {
        foreach (var p in SmartSplit(parameterList, ','))
        {
            // The split is on the first ':' only, so values may contain colons. A segment with no
            // ':' gets a null value.
            var nv = p.Split(new[] { ':' }, 2);
            var keyString = nv.ElementAtOrDefault(0)?.Trim();
            //filter out 'exampleTags' parameter
            if (keyString == null || keyString.Equals("exampleTags") || keyString.Equals("__pickleIndex"))
                continue;

            // ' b: "x\"y"' yields the key 'b' and the value 'x"y'.
            yield return new KeyValuePair<string, string>(keyString, RemoveEscaping(TrimOneAround(nv.ElementAtOrDefault(1)?.Trim(), '"')));
        }
    }

    private string RemoveEscaping(string text)
    {
        if (text == null)
            return null;
        int index = 0;

        var escSepIndex = text.IndexOf('\\', index);
        while (escSepIndex >= 0)
        {
            if ((escSepIndex + 1) < text.Length)
            {
                if (text[escSepIndex + 1] == '\\' || text[escSepIndex + 1] == '"')
                    text = text.Remove(escSepIndex, 1);
            }

            index = escSepIndex + 1;
            if (index >= text.Length)
                break;
            escSepIndex = text.IndexOf('\\', index);
        }

        return text;
    }

    internal Dictionary<string, string> TryParseInvocationArgumentsFromDisallowRowTestsResult(LocalTestResult result, ILocalTestCase localTestCase)
    {
        // This lookup applies only to scenario outlines that have Examples.
        if (!(localTestCase is ScenarioLocalTestCase scenarioLocalTestCase &&
              scenarioLocalTestCase.IsScenarioOutline &&
              scenarioLocalTestCase.ScenarioOutline.Examples != null))
            return null;

        var exampleName = GetExampleName(result, localTestCase);
        if (exampleName == null)
            return null;

        return FindMatchingInvocationArguments(exampleName, scenarioLocalTestCase.ScenarioOutline.Examples.ToArray());
    }

    private Dictionary<string, string> FindMatchingInvocationArguments(string signature, Examples[] exampleSets)
    {
        // Every block is searched in order, and the first row that matches wins.
        for (int setIndex = 0; setIndex < exampleSets.Length; setIndex++)
        {
            var examples = exampleSets[setIndex];

            string[] exampleSetPrefixes = new[] { "" };

            var exampleRows = examples.TableBody.ToArray();
            for (int exampleIndex = 0; exampleIndex < exampleRows.Length; exampleIndex++)
            {
                var exampleRow = exampleRows[exampleIndex];
                var exampleValue = exampleRow.Cells.First().Value;

                // A row matches on its first cell value or on 'Variant n', where n is the
                // zero-based row index within its block. For example, 'Add: Variant 1' selects the
                // second row unless an earlier row's first cell is 'Variant 1'.
                string[] possibleSignatures = new[]
                {
                    exampleValue,
                    $"Variant {exampleIndex}"
                };

                foreach (var exampleSetPrefix in exampleSetPrefixes)
                foreach (var possibleSignature in possibleSignatures)
                {
                    if (signature.Equals(exampleSetPrefix + possibleSignature))
                    {
                        return GetInvocationArgumentsFromExample(examples, exampleRow);
                    }
                }
            }
        }

        return null;
    }


    private string GetExampleName(LocalTestResult result, ILocalTestCase localTestCase)
    {
        var methodNameAndSignature = result.GetName();
        string signature;

        if (methodNameAndSignature.StartsWith(localTestCase.Name))
        {
            signature = methodNameAndSignature.Substring(localTestCase.Name.Length);
        }
        else
        {
            // When the name does not start with the test case name, the text from its last ':' is
            // used instead.
            var startIndexOfArgs = methodNameAndSignature.LastIndexOf(':');
            if (startIndexOfArgs < 0)
                return null;
            signature = methodNameAndSignature.Substring(startIndexOfArgs);
        }

        if (!signature.StartsWith(":"))
            return null;

        // 'Add: 5' yields '5'.
        return signature.Substring(1).TrimStart();
    }
}
