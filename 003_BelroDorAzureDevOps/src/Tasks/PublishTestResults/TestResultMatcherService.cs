/*
 * Picks the local test case's result out of a loaded test run. The matcher's selector filters test
 * definitions, and data rows are written onto data-driven results. A lone plain result is returned
 * as is. Otherwise results are grouped by name and data row, and repeats become a parent holding
 * numbered attempts. If more than one group remains, or the test is data-driven, a new parent sums
 * up those groups. Result objects are changed in place (DataRow, Attempt, Name).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.PublishTestResults.Matchers;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Tasks.PublishTestResults
{
    public class TestResultMatcherService
    {
        /// <summary>
        /// Used only through AggregateOutcome to merge the outcomes of the inner results into one.
        /// </summary>
        private readonly TestOutcomeAggregator _testOutcomeAggregator = new TestOutcomeAggregator();

        /// <summary>
        /// Returns null when no selected definition has any result; matchingRules is set from the
        /// selector before any return.
        /// </summary>
        public TestRunTestResult GetTestResult(ITestRunnerResultMatcher testRunnerResultMatcher, ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, TestRunnerResultMatcherArgs args, out string matchingRules)
        {
            var localTestRun = args.LocalTestRun;
            var tracer = args.Tracer;

            MatchResultSelector ruleSelector = testRunnerResultMatcher.GetLocalTestCaseResultSelector(localTestCase, localTestCaseContainer, args);
            matchingRules = ruleSelector.DiagMessage;
            tracer.LogVerbose($"Test result selector: {ruleSelector.DiagMessage}");

            // Definitions that match but have no results are dropped, so they cannot yield an
            // empty parent result.
            var matchingTestDefinitions = localTestRun.TestDefinitions.Where(ruleSelector.Func).Where(td => td.Results.Any()).ToArray();
            if (matchingTestDefinitions.Length == 0)
                return null;

            foreach (var testDefinition in matchingTestDefinitions)
            {
                foreach (var testResult in testDefinition.Results)
                {
                    if (localTestCase.IsDataDrivenTest)
                    {
                        // A null data row leaves whatever DataRow the result already had.
                        var dataRow = testRunnerResultMatcher.GetDataRow(testResult, testDefinition, localTestCase, localTestCaseContainer, args);
                        if (dataRow != null)
                            testResult.DataRow = dataRow;
                    }
                }
            }

            if (matchingTestDefinitions.Length == 1 && matchingTestDefinitions[0].Results.Count == 1)
            {
                var firstResult = matchingTestDefinitions[0].Results.First();
                // A data-driven test whose one result has no inner results still gets wrapped, so
                // the parent bears the local test case name.
                if (firstResult.InnerResults.Any() || !localTestCase.IsDataDrivenTest)
                    return firstResult;
            }

            // we need to try to aggregate the results. E.g. when the test was data driven, this does not seem to work via namespace+class+name matching
            var groupedByScenarioName = matchingTestDefinitions.SelectMany(td => td.Results.Select(tr => ToInnerResult(tr, td))).GroupBy(r => new NameAndDataRow(r.Name, r.HasDataRow ? r.DataRow : null)).ToArray();
            // ToArray forces the lazy DetectReRuns once, so its renaming happens before the parent
            // is built. Each NameAndDataRow group, whether a re-run parent or a single result,
            // becomes one entry here.
            var matchingTestResults = DetectReRuns(groupedByScenarioName, localTestCase.Name, localTestCase.IsDataDrivenTest, tracer).ToArray();
            // Data-driven tests keep a wrapper even with one entry, so the data row result stays
            // an inner result.
            if (matchingTestResults.Length == 1 && !localTestCase.IsDataDrivenTest)
                return matchingTestResults[0];

            // Index 0 exists because at least one definition with results passed the filter.
            // Durations are summed, with null counted as 0 (1.5 s plus 2 s gives 3.5 s). Start and
            // end span the earliest and latest inner result.
            TestRunTestResult mainResult = new TestRunTestResult()
            {
                ComputerName = matchingTestResults[0].ComputerName,
                Duration = TimeSpan.FromMilliseconds(matchingTestResults.Sum(r => r.Duration?.TotalMilliseconds ?? 0)),
                StartTime = matchingTestResults.Min(r => r.StartTime),
                EndTime = matchingTestResults.Max(r => r.EndTime),
                ErrorMessage = AggregateMessage(matchingTestResults, r => r.ErrorMessage, ";"),
                ErrorStackTrace = AggregateMessage(matchingTestResults, r => r.ErrorStackTrace, Environment.NewLine + "---" + Environment.NewLine),
                Name = localTestCase.Name,
                Outcome = AggregateOutcome(matchingTestResults),
            };
            // The parent's outcome already reflects these inner results through AggregateOutcome.
            mainResult.InnerResults.AddRange(matchingTestResults);
            return mainResult;
        }

        /// <summary>
        /// Groups of one pass through untouched; larger groups are treated as re-runs of one test.
        /// </summary>
        private IEnumerable<TestRunTestResult> DetectReRuns(IGrouping<NameAndDataRow, TestRunTestResult>[] testResultGroups, string localTestCaseName, bool isDataDrivenTest, IBelroDorTracer tracer)
        {
            foreach (var group in testResultGroups)
            {
                if (group.Count() == 1)
                {
                    yield return group.First();
                    continue;
                }

                tracer.LogVerbose($"Detected {group.Count() - 1} re-runs for test '{group.Key.Name}' in local test case '{localTestCaseName}'");

                var orderedTestRuns = new List<TestRunTestResult>();

                // Attempts are numbered from 0 by ascending StartTime; OrderBy is stable, so ties
                // keep group order.
                foreach (var tagged in group.OrderBy(r => r.StartTime).Select((r, i) => new { Result = r, Attempt = i }))
                {
                    tracer.LogDiag("LoadTestResult", $"Detected: Attempt# {tagged.Attempt} - {tagged.Result.Name} {tagged.Result.StartTime:s} {tagged.Result.EndTime:s} ({tagged.Result.Outcome})");
                    tagged.Result.Attempt = tagged.Attempt;
                    // Renames the result in place, e.g. a second run of "Login" becomes "Attempt#
                    // 1 - Login".
                    tagged.Result.Name = $"Attempt# {tagged.Attempt} - {tagged.Result.Name}";
                    orderedTestRuns.Add(tagged.Result);
                }

                var lastRun = orderedTestRuns.Last();
                // The parent copies the last attempt, so its outcome, times and other values come
                // from that run.
                var mainResult = lastRun.Clone();
                // Data-driven groups keep the scenario name, since several groups may sit under
                // one local test case.
                mainResult.Name = isDataDrivenTest ? group.Key.Name : localTestCaseName;
                //NOTE: the result of re-run is not distinguishable from the flaky - we use the outcome of the latest iteration for the parent
                mainResult.InnerResults.Clear();
                // Clearing first means the parent holds only the ordered attempts.
                mainResult.InnerResults.AddRange(orderedTestRuns);
                tracer.LogDiag("LoadTestResult", $"Main result: {lastRun.Name} ({lastRun.Outcome})");
                yield return mainResult;
            }
        }

        /// <summary>
        /// Clones only when Name is null, so the definition's own result is not renamed; subclasses
        /// may override.
        /// </summary>
        protected virtual TestRunTestResult ToInnerResult(TestRunTestResult innerResult, TestRunTestDefinition testDefinition)
        {
            if (innerResult.Name == null)
            {
                innerResult = innerResult.Clone();
                innerResult.Name = testDefinition.Name;
            }

            return innerResult;
        }
        private TestOutcome AggregateOutcome(TestRunTestResult[] testResults)
        {
            return _testOutcomeAggregator.AggregateOutcome(testResults.Select(tr => tr.Outcome));
        }

        private string AggregateMessage(IEnumerable<TestRunTestResult> testResults, Func<TestRunTestResult, string> selector, string separator)
        {
            // Null values are skipped, while empty strings are kept; each entry is prefixed with
            // its result name, e.g. "A: x;B: y".
            var messages = testResults.Where(tr => selector(tr) != null).Select(tr => tr.Name + ": " + selector(tr)).ToArray();
            if (messages.Length == 0)
                return null;

            return string.Join(separator, messages);
        }


        /// <summary>
        /// Grouping key: two results group together when their names match and their data rows hold
        /// the same entries, or both have none.
        /// </summary>
        private class NameAndDataRow
        {
            private readonly IDictionary<string, string> _dataRow;

            public NameAndDataRow(string name, IDictionary<string, string> dataRow)
            {
                Name = name;
                _dataRow = dataRow;
            }

            public string Name { get; }

            private bool Equals(NameAndDataRow other) => Name == other.Name && DataRowEquals(_dataRow, other._dataRow);

            private bool DataRowEquals(IDictionary<string, string> dataRow, IDictionary<string, string> otherDataRow)
            {
                if (dataRow == null && otherDataRow == null)
                    return true;
                if (dataRow == null || otherDataRow == null)
                    return false;
                // Sorting by key makes entry order irrelevant: {b=2, a=1} equals {a=1, b=2}.
                return dataRow.OrderBy(e => e.Key).SequenceEqual(otherDataRow.OrderBy(e => e.Key));
            }

            public override bool Equals(object obj)
            {
                if (obj is null) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((NameAndDataRow)obj);
            }

            /// <summary>
            /// Hashes on Name alone, which stays consistent with Equals; same-named rows with
            /// different data only share a bucket.
            /// </summary>
            public override int GetHashCode() => 
                Name == null ? 0 : Name.GetHashCode();
        }
    }
}
