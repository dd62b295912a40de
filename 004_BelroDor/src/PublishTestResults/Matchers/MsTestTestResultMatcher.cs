/*
 * Maps MSTest results from SpecFlow or Reqnroll Gherkin scenarios back to their scenarios and
 * recovers the example values each result ran with. GetScenarioResultSelector builds a predicate
 * over class name and test or method name, and scenario outlines accept four name shapes.
 * GetInvocationArguments first classifies a result as legacy (sanitized method name, quoted values
 * or underscore suffixes) or current, then runs a parameter-list parser and an example-identifier
 * parser for that style. Values come from a data row that fits the signature, otherwise they are
 * split out and paired with the parameter names in order. The legacy parsers and QuoteIt are
 * internal because the NUnit matcher also calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gherkin;
using Gherkin.Ast;
using BelroDor.Gherkin;
using BelroDor.Parsing;
using BelroDor.SpecFlow;
using BelroDor.Utils;

namespace BelroDor.PublishTestResults.Matchers
{
    /// <summary>
    /// Holds no state, since regexes and selectors are rebuilt on every call, so the NUnit matcher
    /// can create throwaway instances to borrow its parsers.
    /// </summary>
    public class MsTestTestResultMatcher : GherkinTestRunnerResultMatcher
    {
        public override string ServiceDescription => "SpecFlow/Reqnroll MsTest";

        /// <summary>
        /// The identifier is searched for "mstest" in any letter case, so "MSTest.TestFramework"
        /// qualifies; the identifier must not be null.
        /// </summary>
        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.IndexOf("mstest", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args)
        {
            // Matching is by class-name suffix, so any namespace may come before the sanitized
            // feature name plus "Feature".
            string classNameSuffix = "." + featureFileSourceDocument.GherkinDocument.Feature.Name.ToIdentifier() + "Feature";
            string methodName = scenarioLocalTestCase.Scenario.Name.ToIdentifier();
            // An outline result may carry any of four name shapes, and one match is enough, but
            // the class suffix must match in every case. The legacy patterns use the sanitized
            // name and the current ones use the name as written; Regex.Escape keeps characters
            // such as '(' or '.' in those names literal.
            if (scenarioLocalTestCase.IsScenarioOutline)
            {
                // legacy style: MethodName (...random...)
                var legacyRowTestTestNameRe = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(methodName) + @"\s*\(.+\)$");
                // DisallowRowTest: MethodName_ExampleSetIdentifier_RowId
                var legacyDisallowRowTestTestNameRe = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(methodName) + @"_.+$");
                // new style: Scenario Outline Name (...random...)
                var rowTestTestNameRe = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(scenarioLocalTestCase.Scenario.Name) + @"\s*\(.+\)$");
                // DisallowRowTest: Scenario Outline Name: ExampleSetName: Variant X
                var disallowRowTestTestNameRe = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(scenarioLocalTestCase.Scenario.Name) + @": .+$");
                // The description restates the predicate in readable form, so keep the two in step
                // when either changes.
                return new MatchResultSelector(
                    $"<className> ends with '{classNameSuffix}' and (<name> matches '{rowTestTestNameRe}' or <name> matches '{disallowRowTestTestNameRe}' or <name> matches '{legacyDisallowRowTestTestNameRe}' or <name> matches '{legacyRowTestTestNameRe}')",
                    tr =>
                        (tr.ClassName?.EndsWith(classNameSuffix) ?? false) &&
                        (rowTestTestNameRe.IsMatch(tr.GetTestName())
                         || disallowRowTestTestNameRe.IsMatch(tr.GetTestName())
                         || legacyDisallowRowTestTestNameRe.IsMatch(tr.GetTestName())
                         || legacyRowTestTestNameRe.IsMatch(tr.GetTestName())
                        )
                );
            }
            else
            {
                // A plain scenario becomes one test method, so MethodName is compared exactly; a
                // null ClassName never matches.
                return new MatchResultSelector(
                    $"<className> ends with '{classNameSuffix}' and <methodName> is '{methodName}'",
                    tr => tr.MethodName == methodName && (tr.ClassName?.EndsWith(classNameSuffix) ?? false)
                );
            }
        }

        /// <summary>
        /// A result counts as legacy when its test name starts with the sanitized scenario name
        /// followed either by a space, '(' and a double quote, or by an underscore. For example,
        /// with a sanitized name of AddItems, both AddItems ("x", 1) and
        /// AddItems_ExampleSet0_Variant0 are legacy, while AddItems(x, 1) is not. Non-scenario
        /// cases are never legacy.
        /// </summary>
        private bool IsLegacy(LocalTestResult testResult, ILocalTestCase localTestCase)
        {
            if (!(localTestCase is ScenarioLocalTestCase scenarioLocalTestCase))
                return false;

            var methodName = scenarioLocalTestCase.Scenario.Name.ToIdentifier();
            // legacy style: MethodName ("...")
            var legacyRowTestTestNameRe = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(methodName) + @" \(""" + @".+\)$");
            // DisallowRowTest: MethodName_ExampleSetIdentifier_RowId
            var legacyDisallowRowTestTestNameRe = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(methodName) + @"_.+$");

            return legacyDisallowRowTestTestNameRe.IsMatch(testResult.GetTestName()) || legacyRowTestTestNameRe.IsMatch(testResult.GetTestName());
        }

        public override IDictionary<string, string> GetInvocationArguments(LocalTestResult testResult, ILocalTestCase localTestCase, ISourceDocument sourceDocument, TestRunnerResultMatcherArgs args)
        {
            // Because of the ternaries only one pair ever runs. A current-style result tries
            // ParseInvocationArguments and then the colon-form parser, while a legacy result tries
            // only the two legacy parsers, each step falling through on null.
            bool isLegacy = IsLegacy(testResult, localTestCase);
            IDictionary<string, string> invocationArguments =
                (isLegacy ? null : ParseInvocationArguments(testResult, localTestCase))
                ?? (isLegacy ? null : ParseInvocationArgumentsForDisallowRowTests(testResult, localTestCase))
                ?? (!isLegacy ? null : ParseInvocationArgumentsLegacy(testResult, localTestCase))
                ?? (!isLegacy ? null : ParseInvocationArgumentsForDisallowRowTestsLegacy(testResult, localTestCase));

            // Failure is logged at verbose level only, and callers get null rather than an empty
            // dictionary.
            if (invocationArguments == null)
                args.Tracer.LogVerbose($"InvocationArguments could not be parsed for '{testResult.GetName()}'");
            return invocationArguments;
        }

        /// <summary>
        /// A data row whose values prefix the signature is preferred, because splitting on commas
        /// can cut a value that contains one. Otherwise the split values are paired with the
        /// parameter names in order.
        /// </summary>
        private IDictionary<string, string> ParseInvocationArguments(LocalTestResult result, ILocalTestCase localTestCase)
        {
            string signature = GetSignature(result, localTestCase);
            if (signature == null)
                return null;

            if (localTestCase.HasDataRows())
            {
                var matchingDataRow = FindMatchingDataRow(signature, localTestCase.DataRows);
                if (matchingDataRow != null)
                    return matchingDataRow;
            }
            // With no parameter names the value list is empty, so the result is an empty
            // dictionary, not null.
            var parameterNames = localTestCase.ParameterNames ?? Array.Empty<string>();
            var valueList = ParseValueListFromSignature(signature, parameterNames.Length);
            if (valueList == null)
                return null;

            // Zip stops at the shorter sequence, so the one extra value that
            // ParseValueListFromSignature allows is dropped. ToDictionary throws if a parameter
            // name repeats.
            return parameterNames
                .Zip(valueList, (k, v) => new Pair<string, string>(k,v))
                .ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// Rows are tried in order and the first fit wins. The joined values must be followed by a
        /// comma: the values 1 and 2 give "1,2,", which matches the signature 1,2,extra but not
        /// 1,2, so a signature holding only the row values falls back to splitting.
        /// </summary>
        private IDictionary<string, string> FindMatchingDataRow(string signature, LocalTestCaseDataRow[] dataRows)
        {
            foreach (var dataRow in dataRows)
            {
                if (signature.StartsWith(dataRow.First().Value))
                {
                    var argListOfRow = string.Join(",", dataRow.Select(dr => dr.Value)) + ",";
                    if (signature.StartsWith(argListOfRow))
                    {
                        return dataRow.ToDictionary(dr => dr.Key, dr => dr.Value);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The case name is stripped when it is a prefix of the result name; otherwise the text
        /// from the first '(' is taken. Anything that then doesn't begin with '(' yields null. For
        /// example, case "Add items" with result "Add items (3, apples)" gives "(3, apples)" before
        /// TrimCharsAround.
        /// </summary>
        private string GetSignature(LocalTestResult result, ILocalTestCase localTestCase)
        {
            string testMethodName = result.GetName();
            string signature;
            if (testMethodName.StartsWith(localTestCase.Name))
            {
                signature = testMethodName.Substring(localTestCase.Name.Length).TrimStart();
            }
            else
            {
                int firstParen = testMethodName.IndexOf('(');
                if (firstParen < 0)
                    return null;
                signature = testMethodName.Substring(firstParen);
            }

            if (!signature.StartsWith("("))
                return null;
            signature = signature.TrimCharsAround('(', ')');
            return signature;
        }

        /// <summary>
        /// While more than parameterCount + 1 pieces remain, pieces are re-joined around commas
        /// that have a space beside them. For example, one parameter and x, y,z split into "x", "
        /// y" and "z", which become "x, y" and "z". Two pieces are accepted, and the caller keeps
        /// "x, y". Shorter lists are padded with empty strings.
        /// </summary>
        private string[] ParseValueListFromSignature(string signature, int parameterCount)
        {
            string[] valueList = signature.Split(',');
            if (parameterCount == 0)
                return Array.Empty<string>();

            NUnitTestRunnerResultMatcher.SpecialHandlingForCommasWithWhitespacesAround(parameterCount + 1, ref valueList);
            if (valueList.Length > parameterCount + 1) //we allow exactly one empty value as a special case
                return null;

            IEnumerable<string> extendedValueList = valueList.AsEnumerable();
            if (valueList.Length < parameterCount)
                extendedValueList = extendedValueList.Concat(Enumerable.Repeat("", parameterCount - valueList.Length));
            return extendedValueList.ToArray();
        }

        /// <summary>
        /// Handles outline names of the form "name: identifier", which is why a colon is required.
        /// If the sanitized MethodName supplies an underscore suffix, the legacy row finder with
        /// its sanitized forms is used; otherwise the display-name suffix is compared to raw cell
        /// values and "Variant n".
        /// </summary>
        internal IDictionary<string, string> ParseInvocationArgumentsForDisallowRowTests(LocalTestResult result, ILocalTestCase localTestCase)
        {
            //This would not work for disallowRowTest providers, as the method name is sanitized, while the name is not. However, disallowRowTest can't be combined with examples-parametrization, where we need this.
            if (!(localTestCase is ScenarioLocalTestCase scenarioLocalTestCase) || !scenarioLocalTestCase.IsScenarioOutline || scenarioLocalTestCase.ScenarioOutline.Examples == null || !result.GetName().Contains(":"))
                return null;

            string exampleIdentifier = GetExampleIdentifierForDisallowRowTests(result, localTestCase, out var fromMethodName);
            if (exampleIdentifier == null)
                return null;

            Examples[] exampleSets = scenarioLocalTestCase.ScenarioOutline.Examples.ToArray();
            if (!fromMethodName)
            {
                return FindMatchingDataRowForDisallowRowTests(exampleIdentifier, exampleSets);
            }
            return FindMatchingDataRowForDisallowRowTestsLegacy(exampleIdentifier, exampleSets);
        }

        /// <summary>
        /// Returns the first row, scanning sets then rows in order, whose identifier equals the
        /// signature exactly. The identifier is a set prefix followed by the row's raw first cell
        /// or "Variant " plus its zero-based row index. The prefix is the ExampleSet index form,
        /// the set name's identifier form, or nothing when the set is unnamed. For example, set 1,
        /// row 2 with first cell red accepts ExampleSet1_red and ExampleSet1_Variant 2, and also
        /// red and Variant 2 if the set has no name.
        /// </summary>
        private IDictionary<string, string> FindMatchingDataRowForDisallowRowTests(string signature, Examples[] exampleSets)
        {
            for (int exampleSetIndex = 0; exampleSetIndex < exampleSets.Length; exampleSetIndex++)
            {
                Examples exampleSet = exampleSets[exampleSetIndex];
                string[] exampleSetPrefixes = new[]
                {
                    $"ExampleSet{exampleSetIndex}_",
                    string.IsNullOrWhiteSpace(exampleSet.Name) ? "" : $"{exampleSet.Name.ToIdentifier()}_"
                };
                TableRow[] dataRows = exampleSet.TableBody.ToArray();
                for (int rowIndex = 0; rowIndex < dataRows.Length; rowIndex++)
                {
                    TableRow dataRow = dataRows[rowIndex];
                    string firstValue = dataRow.Cells.First().Value;
                    string[] variantSuffixes = new[]
                    {
                        firstValue,
                        $"Variant {rowIndex}"
                    };
                    foreach (string exampleSetPrefix in exampleSetPrefixes)
                    {
                        foreach (string variantSuffix in variantSuffixes)
                        {
                            if (signature.Equals(exampleSetPrefix + variantSuffix))
                                return GetInvocationArgumentsFromExample(exampleSet, dataRow);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Extracts identifier from form MethodName_ExampleSet0_X or  ... ExampleSetName_X
        /// </summary>
        private string GetExampleIdentifierForDisallowRowTests(LocalTestResult result, ILocalTestCase localTestCase, out bool fromMethodName)
        {
            // The out flag records which source gave the identifier, and the caller picks the
            // sanitized or the raw row comparison to match. A null MethodName is treated as empty,
            // so it normally reaches the display-name branch.
            fromMethodName = true;
            string methodName = result.MethodName ?? "";
            string signature = null;
            string localTestCaseName = localTestCase.Name.ToIdentifier();
            if (methodName.StartsWith(localTestCaseName))
            {
                signature = methodName.Substring(localTestCaseName.Length);
            }
            else
            {
                // If MethodName doesn't start with the sanitized case name, everything from its
                // first underscore is used, so Other_Set_1 gives _Set_1.
                int firstUnderscore = methodName.IndexOf('_');
                if (firstUnderscore >= 0)
                    signature = methodName.Substring(firstUnderscore);
            }

            if (signature != null && signature.StartsWith("_"))
                return signature.Substring(1);

            //otherwise we need to work with the non-sanitized names
            fromMethodName = false;
            string testName = result.GetName();
            // The display-name form needs the raw case name followed by ": ", so "Pay bill:
            // Variant 1" gives "Variant 1"; any other name gives null.
            string testNamePrefix = localTestCase.Name + ": ";
            if (!testName.StartsWith(testNamePrefix))
                return null;
            return testName.Substring(testNamePrefix.Length);
        }

        /// <summary>
        /// This is the counterpart to ParseInvocationArguments for names that start with the
        /// sanitized case name and have double-quoted values; the NUnit matcher uses it for quoted
        /// signatures.
        /// </summary>
        internal IDictionary<string, string> ParseInvocationArgumentsLegacy(LocalTestResult result, ILocalTestCase localTestCase)
        {
            string signature = GetSignatureLegacy(result, localTestCase);
            if (signature == null)
                return null;

            if (localTestCase.HasDataRows())
            {
                var matchingDataRow = FindMatchingDataRowLegacy(signature, localTestCase.DataRows);
                if (matchingDataRow != null)
                    return matchingDataRow;
            }
            var parameterNames = localTestCase.ParameterNames ?? Array.Empty<string>();
            var valueList = ParseValueListFromSignatureLegacy(signature, parameterNames.Length);
            if (valueList == null)
                return null;

            return parameterNames
                .Zip(valueList, (k, v) => new Pair<string, string>(k, v))
                .ToDictionary(p => p.Key, p => p.Value);
        }

        private string GetSignatureLegacy(LocalTestResult result, ILocalTestCase localTestCase)
        {
            string testMethodName = result.GetName();
            string signature;
            string normalizedName = localTestCase.Name.ToIdentifier();
            if (testMethodName.StartsWith(normalizedName))
            {
                signature = testMethodName.Substring(normalizedName.Length).TrimStart();
            }
            else
            {
                int firstParen = testMethodName.IndexOf('(');
                if (firstParen < 0)
                    return null;
                signature = testMethodName.Substring(firstParen);
            }

            if (!signature.StartsWith("("))
                return null;
            signature = signature.TrimCharsAround('(', ')');
            return signature;
        }

        /// <summary>
        /// Each row's values are wrapped in double quotes and joined with bare commas, so 1 and red
        /// give "1","red", and that string must prefix the signature; no trailing comma is needed.
        /// A signature with ", " between values fails for multi-value rows and goes to splitting.
        /// </summary>
        private IDictionary<string, string> FindMatchingDataRowLegacy(string signature, LocalTestCaseDataRow[] dataRows)
        {
            foreach (var dataRow in dataRows)
            {
                if (signature.StartsWith(QuoteIt(dataRow.First().Value)))
                {
                    var argListOfRow = string.Join(",", dataRow.Select(dr => QuoteIt(dr.Value)));
                    if (signature.StartsWith(argListOfRow))
                    {
                        return dataRow.ToDictionary(dr => dr.Key, dr => dr.Value);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// No parameters give an empty list. One parameter tolerates up to three pieces, and the
        /// caller's Zip keeps only the first. Several parameters allow one extra piece. Short lists
        /// are padded with empty strings.
        /// </summary>
        private string[] ParseValueListFromSignatureLegacy(string signature, int parameterCount)
        {
            string[] valueList = ParseValueListLegacy(signature);
            if (parameterCount == 0)
                return Array.Empty<string>();

            if (parameterCount == 1 && valueList.Length > 3) //we allow commas when we have a single parameter only
                return null;
            if (parameterCount > 1 && valueList.Length > parameterCount + 1) //we allow exactly one empty value as a special case
                return null;

            IEnumerable<string> extendedValueList = valueList.AsEnumerable();
            if (valueList.Length < parameterCount)
                extendedValueList = extendedValueList.Concat(Enumerable.Repeat("", parameterCount - valueList.Length));
            return extendedValueList.ToArray();
        }

        /// <summary>
        /// Splitter.Split receives ',' as the separator and '"' and '[' as openers, with '[' closed
        /// by ']' and '"' by itself. On BelroDorException the plain comma split is used instead,
        /// with double quotes trimmed around each piece.
        /// </summary>
        private string[] ParseValueListLegacy(string parameterList)
        {
            try
            {
                return Splitter.Split(parameterList, ',', new[] { '"', '[' }, c => c == '[' ? ']' : c).ToArray();
            }
            catch (BelroDorException)
            {
                return
                    parameterList
                        .Split(',')
                        .Select(v => v.TrimCharsAround('"'))
                        .ToArray();
            }
        }

        /// <summary>
        /// The identifier taken from the underscore form must equal a row form exactly; this path
        /// is reached from the legacy branch here and from the NUnit matcher.
        /// </summary>
        internal IDictionary<string, string> ParseInvocationArgumentsForDisallowRowTestsLegacy(LocalTestResult result, ILocalTestCase localTestCase)
        {
            //This would not work for disallowRowTest providers, as the method name is sanitized, while the name is not. However, disallowRowTest can't be combined with examples-parametrization, where we need this.
            if (!(localTestCase is ScenarioLocalTestCase scenarioLocalTestCase) || !scenarioLocalTestCase.IsScenarioOutline || scenarioLocalTestCase.ScenarioOutline.Examples == null || !result.GetName().Contains("_"))
                return null;

            string exampleIdentifier = GetExampleIdentifierForDisallowRowTestsLegacy(result, localTestCase);
            if (exampleIdentifier == null)
                return null;

            Examples[] exampleSets = scenarioLocalTestCase.ScenarioOutline.Examples.ToArray();
            return FindMatchingDataRowForDisallowRowTestsLegacy(exampleIdentifier, exampleSets);
        }

        /// <summary>
        /// Works like the non-legacy scan, but the first cell goes through ToIdentifier and the
        /// index form has no space, so set 0, row 1 accepts ExampleSet0_Variant1.
        /// </summary>
        private IDictionary<string, string> FindMatchingDataRowForDisallowRowTestsLegacy(string signature, Examples[] exampleSets)
        {
            for (int exampleSetIndex = 0; exampleSetIndex < exampleSets.Length; exampleSetIndex++)
            {
                Examples exampleSet = exampleSets[exampleSetIndex];
                string[] exampleSetPrefixes = new[]
                {
                    $"ExampleSet{exampleSetIndex}_",
                    string.IsNullOrWhiteSpace(exampleSet.Name) ? "" : $"{exampleSet.Name.ToIdentifier()}_",
                };
                TableRow[] dataRows = exampleSet.TableBody.ToArray();
                for (int rowIndex = 0; rowIndex < dataRows.Length; rowIndex++)
                {
                    TableRow dataRow = dataRows[rowIndex];
                    string firstValue = dataRow.Cells.First().Value.ToIdentifier();
                    string[] variantSuffixes = new[]
                    {
                        firstValue,
                        $"Variant{rowIndex}"
                    };
                    foreach (string exampleSetPrefix in exampleSetPrefixes)
                    {
                        foreach (string variantSuffix in variantSuffixes)
                        {
                            if (signature.Equals(exampleSetPrefix + variantSuffix))
                                return GetInvocationArgumentsFromExample(exampleSet, dataRow);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Extracts identifier from form MethodName_ExampleSet0_X or  ... ExampleSetName_X
        /// </summary>
        private string GetExampleIdentifierForDisallowRowTestsLegacy(LocalTestResult result, ILocalTestCase localTestCase)
        {
            // Reads the display name rather than MethodName and has no colon-form fallback:
            // without the sanitized prefix or an underscore it returns null.
            string methodName = result.GetName();
            string signature = null;
            string localTestCaseName = localTestCase.Name.ToIdentifier();
            if (methodName.StartsWith(localTestCaseName))
            {
                signature = methodName.Substring(localTestCaseName.Length);
            }
            else
            {
                int firstUnderscore = methodName.IndexOf('_');
                if (firstUnderscore < 0)
                    return null;
                signature = methodName.Substring(firstUnderscore);
            }

            if (!signature.StartsWith("_"))
                return null;
            return signature.Substring(1);
        }

        /// <summary>
        /// Adds one double quote on each side and escapes nothing, so a"b becomes "a"b".
        /// </summary>
        internal static string QuoteIt(string value)
        {
            return "\"" + value + "\"";
        }
    }
}
