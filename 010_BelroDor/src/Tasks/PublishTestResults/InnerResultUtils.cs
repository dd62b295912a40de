/*
 * Sorts a test result's leaf inner results into four categories by outcome and renders them as one
 * comment text. GroupResults maps each result through GetResultCategory and fills in empty arrays
 * for absent categories, so GetInnerResultComment can index every category without checks. The
 * comment lists failures first, then needs-attention entries, then passed ones, then not-executed
 * ones. Each entry's name is shortened relative to the parent result's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelroDor.PublishTestResults;

namespace BelroDor.Tasks.PublishTestResults
{
    public class InnerResultUtils
    {
        public enum ResultCategory
        {
            Failed,
            NeedsAttention,
            Passed,
            NotExecuted
        }

        /// <summary>
        /// The returned dictionary always has all four keys. For example, two Failed results and
        /// one Passed result give Failed with 2 items, Passed with 1, and empty arrays for
        /// NeedsAttention and NotExecuted.
        /// </summary>
        public static Dictionary<ResultCategory, LocalTestResult[]> GroupResults(LocalTestResult[] innerResults)
        {
            var localTestResultsMap = innerResults.GroupBy(GetResultCategory).ToDictionary(
                group => group.Key,
                group => group.ToArray());

            foreach (var category in Enum.GetValues(typeof(ResultCategory)).Cast<ResultCategory>()
                .Where(c => !localTestResultsMap.ContainsKey(c)))
            {
                localTestResultsMap[category] = Array.Empty<LocalTestResult>();
            }

            return localTestResultsMap;
        }

        private static ResultCategory GetResultCategory(LocalTestResult result)
        {
            return GetResultCategory(result.Outcome);
        }

        /// <summary>
        /// Outcomes not listed here fall through to default and count as NeedsAttention, the same
        /// as Inconclusive, Warning, Inherited and Invalid.
        /// </summary>
        internal static ResultCategory GetResultCategory(TestOutcome outcome)
        {
            switch (outcome)
            {
                case TestOutcome.Passed:
                case TestOutcome.NotApplicable:
                    return ResultCategory.Passed;
                case TestOutcome.Error:
                case TestOutcome.Failed:
                case TestOutcome.Timeout:
                case TestOutcome.Aborted:
                    return ResultCategory.Failed;
                case TestOutcome.NotRunnable:
                case TestOutcome.NotExecuted:
                case TestOutcome.Pending:
                case TestOutcome.InProgress:
                    return ResultCategory.NotExecuted;
                case TestOutcome.Inconclusive:
                case TestOutcome.Warning:
                case TestOutcome.Inherited:
                case TestOutcome.Invalid:
                default:
                    return ResultCategory.NeedsAttention;
            }
        }

        /// <summary>
        /// Returns the name and the key outcomes of the inner results.
        /// </summary>
        public static string GetInnerResultComment(
            LocalTestResult localTestResult,
            string lineBreak,
            int maxPassedDisplay = 10)
        {
            var groupResults = GroupResults(localTestResult.GetFlattenLeafInnerResults().ToArray());

            // Failed entries begin the text with no leading separator, and every later group
            // prepends ";" plus lineBreak. So when there are no failures, the text starts with
            // that separator.
            var sb = new StringBuilder(string.Join(";" + lineBreak,
                groupResults[ResultCategory.Failed].Select(ir => $"{GetInnerResultNameForComment(ir, localTestResult)}: {ir.Outcome}")));

            if (groupResults[ResultCategory.NeedsAttention].Any())
            {
                sb.Append(";" + lineBreak +
                          string.Join(";" + lineBreak,
                              groupResults[ResultCategory.NeedsAttention].Select(ir => $"{GetInnerResultNameForComment(ir, localTestResult)}: {ir.Outcome}")));
            }

            var passedLocalTestResults = groupResults[ResultCategory.Passed];
            // More than maxPassedDisplay passed results collapse into one count line with
            // comma-separated names and no outcomes. For example, 12 passed with the default 10
            // gives "12 passed results: a, b, ...". With 10 or fewer, each passed result gets its
            // own line with its outcome.
            if (passedLocalTestResults.Length > maxPassedDisplay)
            {
                sb.Append($";{lineBreak}{passedLocalTestResults.Length} passed results: " +
                          string.Join(", ", passedLocalTestResults.Select(ir => GetInnerResultNameForComment(ir, localTestResult))));
            }
            else if (passedLocalTestResults.Any())
            {
                sb.Append(";" + lineBreak +
                          string.Join(";" + lineBreak, passedLocalTestResults.Select(ir => $"{GetInnerResultNameForComment(ir, localTestResult)}: {ir.Outcome}")));
            }

            if (groupResults[ResultCategory.NotExecuted].Any())
            {
                // Not-executed results always use the compact count-and-names form, whatever their
                // number.
                sb.Append($";{lineBreak}{groupResults[ResultCategory.NotExecuted].Length} not executed results: " +
                          string.Join(", ", groupResults[ResultCategory.NotExecuted].Select(ir => GetInnerResultNameForComment(ir, localTestResult))));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Strips the parent's name as a prefix, then any leading spaces, commas or hyphens. For
        /// example, parent "Login" and inner "Login, admin" give "admin". A null inner name falls
        /// back to the parent's name, and a non-matching name is kept whole.
        /// </summary>
        private static string GetInnerResultNameForComment(LocalTestResult innerResult, LocalTestResult result)
        {
            if (innerResult.Name == null)
                return result.Name;
            if (result.Name != null && innerResult.Name.StartsWith(result.Name))
                return innerResult.Name.Substring(result.Name.Length).TrimStart(' ', ',', '-');
            return innerResult.Name;
        }
    }
}
