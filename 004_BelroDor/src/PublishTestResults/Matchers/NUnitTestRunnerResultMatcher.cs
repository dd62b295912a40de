/*
 * Maps NUnit results from SpecFlow or Reqnroll scenarios back to their scenarios and recovers the
 * example values used. The selector accepts an old naming scheme built from sanitized feature and
 * scenario names and a new one that uses the names as written. For outlines each scheme also has
 * an underscore or colon form. Argument parsing picks this class's unquoted-value parser or
 * MsTestTestResultMatcher's quoted one, then falls back to the MsTest underscore-form parser and
 * finally the XUnit matcher's parser.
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
    public class NUnitTestRunnerResultMatcher : GherkinTestRunnerResultMatcher
    {
        public override string ServiceDescription => "SpecFlow/Reqnroll NUnit";

        public override bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return args.TestFrameworkIdentifier.IndexOf("nunit", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        protected override MatchResultSelector GetScenarioResultSelector(ScenarioLocalTestCase scenarioLocalTestCase, FeatureFileSourceDocument featureFileSourceDocument, TestRunnerResultMatcherArgs args)
        {
#pragma warning disable 618
            // The old suffix adds "Feature" to the sanitized document name, while the new one uses
            // the name unchanged, so classes generated under either scheme can match.
            string oldClassNameSuffix = "." + featureFileSourceDocument.Name.ToIdentifier() + "Feature";
#pragma warning restore 0618
            string newClassNameSuffix = "." + featureFileSourceDocument.Name;
            // Each outline alternative pairs a name test with its own class suffix, so an
            // old-style name under a new-style class doesn't match. Both row-test patterns need
            // '(' directly after the name, with no space.
            if (scenarioLocalTestCase.IsScenarioOutline)
            {
                // old style: MethodName ("value",10,"++ GMT")
                var oldTestNameRe = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(scenarioLocalTestCase.Name.ToIdentifier()) + @"\(.+\)$");
                // new style: MethodName("value", 10, "++ GMT")
                var newTestNameRe = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(scenarioLocalTestCase.Name) + @"\(.+\)$");
                // DisallowRowTest: MethodName_ExampleSetIdentifier_RowId
                var disallowRowTestTestNameRe = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(((StepsContainer) scenarioLocalTestCase.Scenario).Name.ToIdentifier()) + @"_.+$");
                // DisallowRowTest: Scenario Outline Name: ExampleSetName: Variant X
                string disallowRowTestPrefix = ((StepsContainer)scenarioLocalTestCase.Scenario).Name + ":";
                return new MatchResultSelector(
                    $"(old style: <className> ends with '{oldClassNameSuffix}' and <testName> matches '{oldTestNameRe}') or " +
                    $"(new style: <className> ends with '{newClassNameSuffix}' and <testName> matches '{newTestNameRe}') or " +
                    $"(allowRowTests=false old style: <className> ends with '{oldClassNameSuffix}' and <testName> matches '{disallowRowTestTestNameRe}') or " +
                    $"(allowRowTests=false new style: <className> ends with '{newClassNameSuffix}' and <testName> starts with '{disallowRowTestPrefix}')",
                    tr =>
                        (oldTestNameRe.IsMatch(tr.GetTestName()) && (tr.ClassName?.EndsWith(oldClassNameSuffix) ?? false)) ||
                        (newTestNameRe.IsMatch(tr.GetTestName()) && (tr.ClassName?.EndsWith(newClassNameSuffix) ?? false)) ||
                        (disallowRowTestTestNameRe.IsMatch(tr.GetTestName()) && (tr.ClassName?.EndsWith(oldClassNameSuffix) ?? false)) ||
                        (tr.GetTestName().StartsWith(disallowRowTestPrefix) && (tr.ClassName?.EndsWith(newClassNameSuffix) ?? false))
                );
            }
            else
            {
                // A plain scenario's MethodName is compared exactly against the sanitized name or
                // the raw name, each with its own class suffix.
                string oldMethodName = scenarioLocalTestCase.Name.ToIdentifier();
                string newMethodName = scenarioLocalTestCase.Name;
                return new MatchResultSelector(
                    $"(old style: <className> ends with '{oldClassNameSuffix}' and <methodName> is '{oldMethodName}') or " +
                    $"(new style: <className> ends with '{newClassNameSuffix}' and <methodName> is '{newMethodName}')",
                    tr => (tr.MethodName == oldMethodName && (tr.ClassName?.EndsWith(oldClassNameSuffix) ?? false)) || (tr.MethodName == newMethodName && (tr.ClassName?.EndsWith(newClassNameSuffix) ?? false))
                );
            }
        }

        public override IDictionary<string, string> GetInvocationArguments(LocalTestResult testResult, ILocalTestCase localTestCase, ISourceDocument sourceDocument, TestRunnerResultMatcherArgs args)
        {
            // An unquoted parameter list goes to this class's parser; anything else, including a
            // name with no list, goes to MsTest's quoted parser. The own parser can't return null
            // once IsLegacy holds, so the underscore and XUnit fallbacks only follow the quoted
            // path. Helper matchers are created anew on each call.
            var invocationArguments =
                (IsLegacy(testResult, localTestCase) ? ParseInvocationArgumentsLegacy(testResult, localTestCase)
                : new MsTestTestResultMatcher().ParseInvocationArgumentsLegacy(testResult, localTestCase))
                ?? new MsTestTestResultMatcher().ParseInvocationArgumentsForDisallowRowTestsLegacy(testResult, localTestCase)
                ?? new XUnitTestRunnerResultMatcher().TryParseInvocationArgumentsFromDisallowRowTestsResult(testResult, localTestCase);

            if (invocationArguments == null)
                args.Tracer.LogVerbose($"InvocationArguments could not be parsed for '{testResult.GetName()}'");

            return invocationArguments;
        }

        /// <summary>
        /// The signature 3,red is legacy and gets the unquoted parser, while "3","red" is not.
        /// Null, blank and one-character signatures are also not legacy.
        /// </summary>
        private bool IsLegacy(LocalTestResult result, ILocalTestCase localTestCase)
        {
            //NUnit is always legacy -.-, apart for check if the signature is in the NUnit v4 string quoting style
            string signature = GetSignatureLegacy(result, localTestCase);
            return
                !string.IsNullOrWhiteSpace(signature) 
                && signature.Length > 1
                && !signature.StartsWith("\"")
                && !signature.EndsWith("\"");
        }

        /// <summary>
        /// Once a signature is found this never returns null: unmatched lists are split, merged and
        /// padded, and Zip drops any values beyond the parameter count.
        /// </summary>
        private IDictionary<string, string> ParseInvocationArgumentsLegacy(LocalTestResult result, ILocalTestCase localTestCase)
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
            return parameterNames
                .Zip(valueList, (k, v) => new Pair<string, string>(k, v))
                .ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// No whitespace is trimmed after the case name, so with case name Add the result "Add (1)"
        /// yields null while "Add(1)" yields "(1)" before TrimCharsAround.
        /// </summary>
        private string GetSignatureLegacy(LocalTestResult result, ILocalTestCase localTestCase)
        {
            string testMethodName = result.GetName();
            string signature;
            if (testMethodName.StartsWith(localTestCase.Name))
            {
                signature = testMethodName.Substring(localTestCase.Name.Length);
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
        /// The signature must equal the row values joined with bare commas, so 1 and red need
        /// exactly 1,red; ", " separators or extra values fall to splitting.
        /// </summary>
        private IDictionary<string, string> FindMatchingDataRowLegacy(string signature, LocalTestCaseDataRow[] dataRows)
        {
            foreach (var dataRow in dataRows)
            {
                if (signature.StartsWith(dataRow.First().Value))
                {
                    var argListOfRow = string.Join(",", dataRow.Select(dr => dr.Value));
                    if (signature.Equals(argListOfRow))
                    {
                        return dataRow.ToDictionary(dr => dr.Key, dr => dr.Value);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Merging stops at exactly parameterCount pieces, and no list is rejected. Pieces that
        /// can't merge pass through, and Zip ignores them.
        /// </summary>
        private string[] ParseValueListFromSignatureLegacy(string signature, int parameterCount)
        {
            string[] valueList = ParseValueList(signature);
            SpecialHandlingForCommasWithWhitespacesAround(parameterCount, ref valueList);
            if (valueList.Length < parameterCount)
                valueList = valueList.Concat(Enumerable.Repeat("", parameterCount - valueList.Length)).ToArray();
            return valueList;
        }

        /// <summary>
        /// Each pass merges one piece across a comma. The first piece that starts with a space
        /// joins the one before it; otherwise the first that ends with a space absorbs the next.
        /// Merging stops at parameterCount pieces or when a pass changes nothing. For example, with
        /// a count of 2, the pieces a, "b ", c, d become a, "b ,c", d, after which no piece
        /// qualifies and three remain.
        /// </summary>
        internal static void SpecialHandlingForCommasWithWhitespacesAround(int parameterCount, ref string[] valueList)
        {
            while (valueList.Length > parameterCount)
            {
                bool modified = false;
                for (int i = 0; i < valueList.Length; i++)
                {
                    if (valueList[i].StartsWith(" ") && i > 0)
                    {
                        valueList[i - 1] += "," + valueList[i];
                        valueList = valueList.Take(i).Concat(valueList.Skip(i + 1)).ToArray();
                        modified = true;
                        break;
                    }

                    if (valueList[i].EndsWith(" ") && i < valueList.Length - 1)
                    {
                        valueList[i] += "," + valueList[i + 1];
                        valueList = valueList.Take(i + 1).Concat(valueList.Skip(i + 2)).ToArray();
                        modified = true;
                        break;
                    }
                }

                if (!modified)
                    break;
            }
        }

        /// <summary>
        /// This is a plain split with no quote handling, so any quotes stay in the values.
        /// </summary>
        private string[] ParseValueList(string parameterList)
        {
            return parameterList.Split(',');
        }
    }
}
