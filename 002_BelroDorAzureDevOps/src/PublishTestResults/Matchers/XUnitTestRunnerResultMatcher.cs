/*
 * Matches SpecFlow xUnit test results to Gherkin scenarios and recovers the example data row
 * behind each outline result. A scenario is matched by the class-name suffix built from the
 * feature name plus the test name. For data rows, the parameter list in parentheses after the test
 * name is split on top-level commas into name/value pairs, and the names are mapped back to the
 * outline's parameter names. When the name has no parentheses, the text after a colon is compared
 * with example rows instead.
 */
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.AzureDevOps.Gherkin;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.SpecFlow;
using BelroDor.AzureDevOps.Tracing;
using TechTalk.SpecFlow.Tracing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class XUnitTestRunnerResultMatcher : GherkinTestRunnerResultMatcher
    {
        public override string ServiceDescription => "SpecFlow xUnit";

        /// <summary>
        /// Applies to any framework identifier containing "xunit", in any letter case.
        /// </summary>
        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.IndexOf("xunit", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileLocalTestCaseContainer featureFileLocalTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            // The generated test class name ends with the feature name as an identifier plus
            // "Feature", so a feature named "Calculator" needs a class name ending in
            // ".CalculatorFeature".
            var classNameSuffix = "." + featureFileLocalTestCaseContainer.Name.ToIdentifier() + "Feature";
            var scenarioName = scenarioLocalTestCase.Scenario.Name;
            if (scenarioLocalTestCase.IsScenarioOutline)
            {
                // Matches the scenario name followed by "(", at least one character, and then ")"
                // or a truncating "...", as in "Add(a: 1, b: 2)".
                var testNameRe = new Regex("^" + Regex.Escape(scenarioName) + @"\(.+(\)|\.\.\.)$");
                // Covers outline results named "Scenario name: example", which the colon-based
                // data row lookup reads.
                var disallowRowTestPrefix = scenarioName + ":";
                return new MatchResultSelector($"<className> ends with '{classNameSuffix}' and (<name> matches '{testNameRe}' or <name> starts with '{disallowRowTestPrefix}')",
                    td => (testNameRe.IsMatch(td.Name) || td.Name.StartsWith(disallowRowTestPrefix)) && (td.ClassName?.EndsWith(classNameSuffix) ?? false));
            }
            else
            {
                return new MatchResultSelector($"<className> ends with '{classNameSuffix}' and <name> is '{scenarioName}'",
                   td => td.Name == scenarioName && (td.ClassName?.EndsWith(classNameSuffix) ?? false));
            }
        }

        /// <summary>
        /// Returns null when no row can be recovered; the verbose log line is written only when a
        /// tracer is set.
        /// </summary>
        public override IDictionary<string, string> GetDataRow(TestRunTestResult testResult, TestRunTestDefinition testDefinition, ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, TestRunnerResultMatcherArgs args)
        {
            var dataRow = ParseDataRow(testResult, localTestCase);
            if (dataRow == null)
                args.Tracer?.LogVerbose($"DataRow could not be parsed for '{testResult.Name}'");
            return dataRow;
        }

        private Dictionary<string, string> ParseDataRow(TestRunTestResult result, ILocalTestCase localTestCase)
        {
            // Without a parenthesised signature, the fallback matches the text after the colon
            // against example rows.
            var signature = GetSignature(result, localTestCase);
            if (signature == null)
                return TryParseDataRowFromDisallowRowTestsResult(result, localTestCase);

            var rawParams = ParseParamList(signature)?.ToArray();
            if (rawParams == null)
                return null;

            // Each parameter definition is turned into its camel-case identifier at the same
            // index, so a raw key can be mapped back to its definition.
            var testCaseParameterDefinitions = localTestCase.GetTestCaseParameterDefinitions();
            var paramNameMapping = testCaseParameterDefinitions.Select(p => p.ToIdentifierCamelCase()).ToList();

            // A key that equals a mapped identifier becomes the original parameter name; any other
            // key is kept as written.
            return rawParams.ToDictionary(
                p => paramNameMapping.IndexOf(p.Key) is int paramIndex && paramIndex >= 0 ? testCaseParameterDefinitions[paramIndex] : p.Key,
                p => p.Value);
        }

        private string GetSignature(TestRunTestResult result, ILocalTestCase localTestCase)
        {
            string name = result.Name;
            string signature;
            // The signature is the remainder after the test case name; otherwise it starts at the
            // first "(" in the result name.
            if (name.StartsWith(localTestCase.Name))
                signature = name.Substring(localTestCase.Name.Length);
            else
            {
                int braceIndex = name.IndexOf('(');
                if (braceIndex < 0)
                    return null;
                signature = name.Substring(braceIndex);
            }
            //it seems for non-outline steps xUnit adds parenthesis sometimes (probably when executed from CLI)
            if (!signature.StartsWith("("))
                return null;

            // Strips only the outer parentheses, keeping any that belong to the values.
            signature = TrimOneAround(signature, '(', ')');
            // xunit is not escaping backslashes at the end of argument, which results "invalid" arg signature: ("...,"xxx", "...,")
            // we fix this by unescaping "...," => ...", unless preceeded with an even number of backslashes
            signature = Regex.Replace(signature, @"(?<escapes>\\+)""\.\.\.,", m =>
                m.Groups["escapes"].Value.Length % 2 == 1
                    ? m.Value.Substring(1)
                    : m.Value);
            // Moves a truncation quote inside the value: p1: "abc"..., p2: "x" becomes p1:
            // "abc...", p2: "x".
            signature = signature.Replace("\"...,", "...\",");

            return signature;
        }

        /// <summary>
        /// One character is removed from each end only when the text is at least two characters
        /// long and starts and ends with the given characters. The end character defaults to the
        /// start character. Example: "(a)" becomes "a", while a lone quote stays unchanged.
        /// </summary>
        private string TrimOneAround(string text, char startChar, char? endChar = null)
        {
            if (text == null)
                return null;
            if (!endChar.HasValue)
                endChar = startChar;
            if (text.Length >= 2 && text[0] == startChar && text[text.Length - 1] == endChar.Value)
                return text.Substring(1, text.Length - 2);
            return text;
        }

        /// <summary>
        /// Gets the index of the first occurrence of <paramref name="ch"/> but
        /// - escaped with backslash character is skipped
        /// - text in brackets or double quote is also skipped
        /// </summary>
        /// <param name="text">The text to search.</param>
        /// <param name="startIndex">The search start index.</param>
        /// <param name="ch">The character to search.</param>
        /// <returns>Matching index or -1</returns>
        private int GetNextIndexOf(string text, int startIndex, char ch)
        {
            // The closing "]" is searched only so it can be stepped over.
            var searchedChars = new[] { ch, '"', '\\', '[', ']' };
            do
            {
                var index = text.IndexOfAny(searchedChars, startIndex);
                if (index < 0)
                    return index;

                var currentChar = text[index];
                if (currentChar == ch)
                    return index;
                else if (currentChar == '\\')
                    startIndex = index + 2;
                else if (currentChar == '"')
                {
                    // Jumps past the whole quoted string. If the string never closes, the search
                    // resumes right after the opening quote.
                    var stringEnd = GetNextIndexOf(text, index + 1, '"');
                    startIndex = stringEnd >= 0 ? stringEnd + 1 : (index + 1);
                }
                else if (currentChar == '[')
                {
                    var arrayEnd = GetNextIndexOf(text, index + 1, ']');
                    startIndex = arrayEnd >= 0 ? arrayEnd + 1 : index + 1;
                }
                else
                    startIndex = index + 1;
            } while (startIndex < text.Length);

            return -1;
        }

        /// <summary>
        /// Splits only at separators found outside quotes, brackets and escapes. The last piece is
        /// always yielded, so empty text yields one empty string. Example: a: "x,y", b: 1 gives a:
        /// "x,y" and " b: 1".
        /// </summary>
        private IEnumerable<string> SmartSplit(string text, char ch)
        {
            int startIndex = 0;
            int index = GetNextIndexOf(text, startIndex, ch);
            while (index >= 0)
            {
                yield return text.Substring(startIndex, index - startIndex);
                startIndex = index + 1;
                index = GetNextIndexOf(text, startIndex, ch);
            }
            yield return text.Substring(startIndex);
        }

        private IEnumerable<KeyValuePair<string, string>> ParseParamList(string parameterList)
        {
            foreach (var assignment in SmartSplit(parameterList, ','))
            {
                // Splits at the first colon only, so values may contain colons.
                var kvp = assignment.Split(new[] { ':' }, 2);
                var key = kvp.ElementAtOrDefault(0)?.Trim();
                // The exampleTags pseudo-parameter is not part of the data row.
                if (key == null || key.Equals("exampleTags"))
                    continue;
                // With no colon, the value stays null. Otherwise the surrounding quotes are
                // removed first, and then escapes are removed.
                var value = RemoveEscaping(TrimOneAround(kvp.ElementAtOrDefault(1)?.Trim(), '"'));
                yield return new KeyValuePair<string, string>(key, value);
            }
        }

        /// <summary>
        /// A backslash is dropped only before another backslash or a quote, and scanning continues
        /// past the kept character. Example: a\\b\"c becomes a\b"c, while \n is left as it is.
        /// </summary>
        private string RemoveEscaping(string text)
        {
            if (text == null)
                return null;
            int startIndex = 0;
            var indexOf = text.IndexOf('\\', startIndex);
            while (indexOf >= 0)
            {
                if (indexOf + 1 < text.Length)
                {
                    if (text[indexOf + 1] == '\\' || text[indexOf + 1] == '"')
                        text = text.Remove(indexOf, 1);
                }
                startIndex = indexOf + 1;
                if (startIndex >= text.Length)
                    break;
                indexOf = text.IndexOf('\\', startIndex);
            }
            return text;
        }

        /// <summary>
        /// Only scenario outlines that have examples are considered; in every other case the result
        /// is null.
        /// </summary>
        internal Dictionary<string, string> TryParseDataRowFromDisallowRowTestsResult(TestRunTestResult result, ILocalTestCase localTestCase)
        {
            if (!(localTestCase is ScenarioLocalTestCase scenarioLocalTestCase) ||
                !scenarioLocalTestCase.IsScenarioOutline || scenarioLocalTestCase.ScenarioOutline.Examples == null)
                return null;

            var signature = GetExampleName(result, localTestCase);
            if (signature == null)
                return null;

            return FindMatchingDataRow(signature, scenarioLocalTestCase.ScenarioOutline.Examples.ToArray());
        }

        /// <summary>
        /// Example sets and rows are searched in order, and the first match wins. The only tag is
        /// an empty string, so names are compared bare. A row matches either by its first cell
        /// value or by "Variant n", where n is the zero-based row index within its example set (the
        /// third row is "Variant 2").
        /// </summary>
        private Dictionary<string, string> FindMatchingDataRow(string signature, global::Gherkin.Ast.Examples[] exampleSets)
        {
            for (int exampleSetIndex = 0; exampleSetIndex < exampleSets.Length; exampleSetIndex++)
            {
                var examples = exampleSets[exampleSetIndex];
                var tags = new[] { "" };
                var rows = examples.TableBody.ToArray();
                for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
                {
                    var row = rows[rowIndex];
                    var firstCell = row.Cells.First().Value;
                    var names = new[] { firstCell, $"Variant {rowIndex}" };
                    foreach (var tag in tags)
                    {
                        foreach (var name in names)
                        {
                            if (signature.Equals(tag + name))
                                return GetDataRowFromExample(examples, row);
                        }
                    }
                }

            }

            return null;
        }

        /// <summary>
        /// Takes the text after the test case name, or otherwise from the last colon. The result
        /// must begin with ":", which is dropped together with leading spaces. Example: "Add
        /// numbers: Variant 0" with the test case name "Add numbers" gives "Variant 0".
        /// </summary>
        private string GetExampleName(TestRunTestResult result, ILocalTestCase localTestCase)
        {
            string name = result.Name;
            string exampleNameExpression;
            if (name.StartsWith(localTestCase.Name))
                exampleNameExpression = name.Substring(localTestCase.Name.Length);
            else
            {
                int colonIndex = name.LastIndexOf(':');
                if (colonIndex < 0)
                    return null;
                exampleNameExpression = name.Substring(colonIndex);
            }
            if (!exampleNameExpression.StartsWith(":"))
                return null;
            return exampleNameExpression.Substring(1).TrimStart();
        }
    }
}
