/*
 * Collapses repeated executions of the same test into one aggregated result per test. DetectReRuns
 * groups results by name plus invocation arguments, and a group with several members is treated as
 * re-runs. Those members are ordered and renumbered as attempts. CreateRerunResult then clones one
 * attempt as the aggregate, carrying every attempt as an inner result. The flaky flag is raised
 * when any group mixes passed and failed attempts. Results in re-run groups are changed in place:
 * their Attempt and Name are overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.PublishTestResults;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.PublishTestResults
{
    public class ReRunAnalyzer
    {
        public LocalTestResult[] DetectReRuns(LocalTestResult[] testResults, string localTestCaseName, bool isDataDrivenTest, FlakyTestOutcome flakyTestOutcome, IBelroDorTracer tracer, out bool isFlaky)
        {
            isFlaky = false;
            var aggregatedResults = new List<LocalTestResult>();
            // Results without arguments get a null key part, so they only match other
            // argument-less results with the same name.
            foreach (var result in testResults.GroupBy(r => new NameAndInvocationArguments(r.Name, r.HasInvocationArguments ? r.InvocationArguments : null)))
            {
                // Singleton groups pass through untouched. In a data-driven test, a group whose
                // key has no data row also passes through even with several members, so those
                // results are not merged as re-runs.
                if(result.Count() == 1 || (isDataDrivenTest && !result.Key.HasDataRow))
                {
                    // test not re-run
                    aggregatedResults.AddRange(result);
                    continue;
                }

                tracer.LogVerbose($"Detected {result.Count() - 1} re-runs for test '{result.Key}' in local test case '{localTestCaseName}'");

                // aggregated test results
                var innerResults = new List<LocalTestResult>();
                // Orders by recorded Attempt, with null counting as 0, then by start time; the
                // index becomes the new zero-based attempt. Example: two results with null Attempt
                // starting at 10:00 and 10:05 become Attempt 0 and Attempt 1.
                foreach (var innerResult in result.OrderBy(r => r.Attempt.GetValueOrDefault()).ThenBy(r => r.StartTime).Select((r,i) => new { Result = r, Attempt = i}))
                {
                    tracer.LogDiag("TestResult", $"Detected: Attempt# {innerResult.Attempt} - {innerResult.Result.Name} {innerResult.Result.StartTime:s} {innerResult.Result.EndTime:s} ({innerResult.Result.Outcome})");
                    innerResult.Result.Attempt = innerResult.Attempt;
                    // The name gets a prefix, e.g. 'Login' becomes 'Attempt# 1 - Login'; these are
                    // the same instances passed in via testResults.
                    innerResult.Result.Name = $"Attempt# {innerResult.Attempt} - {innerResult.Result.Name}";
                    innerResults.Add(innerResult.Result);
                }

                var aggregatedResult = CreateRerunResult(innerResults, result.Key.Name, localTestCaseName, isDataDrivenTest, flakyTestOutcome, tracer, out bool isResultFlaky);
                // The flag accumulates across groups: one flaky group makes the whole call report
                // flaky.
                isFlaky = isFlaky || isResultFlaky;

                aggregatedResults.Add(aggregatedResult);
            }

            return aggregatedResults.ToArray();
        }

        private LocalTestResult CreateRerunResult(List<LocalTestResult> innerResults, string testName, string localTestCaseName, bool isDataDrivenTest, FlakyTestOutcome flakyTestOutcome, IBelroDorTracer tracer, out bool isFlaky)
        {
            // Flaky needs at least two attempts, with at least one in the failed category and one
            // in the passed category. For example, Failed then Success is flaky, while Failed then
            // Failed is not.
            isFlaky = innerResults.Count() > 1 && innerResults.Any(r => IsFailedOutcome(r.Outcome)) && innerResults.Any(r => IsPassedOutcome(r.Outcome));

            LocalTestResult flakyResult;
            if (isFlaky && flakyTestOutcome == FlakyTestOutcome.FailureOutcome)
            {
                // Since isFlaky guarantees a failed attempt exists, the last failed attempt
                // represents the group here.
                flakyResult = innerResults.LastOrDefault(r => IsFailedOutcome(r.Outcome)) ?? innerResults.Last();
                tracer.LogDiag("TestResult", $"Using last failed attempt as flaky result because 'publishTestResults/flakyTestOutcome' is set to 'failed'");
            }
            else
            {
                flakyResult = innerResults.Last();
                if(isFlaky)
                {
                    tracer.LogDiag("TestResult", "Using last attempt as flaky result because 'publishTestResults/flakyTestOutcome' is not specified or set to 'lastAttemptOutcome'");
                }
            }

            // Cloning keeps the chosen attempt, which also stays in InnerResults, from being
            // renamed. The aggregate takes the test name for data-driven tests and the local test
            // case name otherwise.
            var aggregatedResult = flakyResult.Clone();
            aggregatedResult.Name = isDataDrivenTest ? testName : localTestCaseName;
            aggregatedResult.InnerResults.Clear();
            aggregatedResult.InnerResults.AddRange(innerResults);

            tracer.LogDiag("TestResult", $"Aggregated result: {flakyResult.Name} ({flakyResult.Outcome})");

            return aggregatedResult;
        }

        private bool IsPassedOutcome(TestOutcome outcome)
        {
            return outcome.GetResultCategory() == InnerResultUtils.ResultCategory.Passed;
        }

        private bool IsFailedOutcome(TestOutcome outcome)
        {
            return outcome.GetResultCategory() == InnerResultUtils.ResultCategory.Failed;
        }

        private class NameAndInvocationArguments
        {
            private readonly IDictionary<string, string> _invocationArguments;

            public NameAndInvocationArguments(string name, IDictionary<string, string> invocationArguments)
            {
                Name = name;
                _invocationArguments = invocationArguments;
            }

            public string Name { get; }

            /// <summary>
            /// True exactly when non-null arguments were given to the key.
            /// </summary>
            public bool HasDataRow => _invocationArguments != null;

            private bool Equals(NameAndInvocationArguments other)
            {
                return Name == other.Name && DataRowEquals(_invocationArguments, other._invocationArguments);
            }

            private bool DataRowEquals(IDictionary<string, string> invocationArguments, IDictionary<string, string> otherInvocationArguments)
            {
                if(invocationArguments == null && otherInvocationArguments == null) return true;
                if (invocationArguments == null || otherInvocationArguments == null) return false;

                // Two non-null argument dictionaries are compared through
                // DictionaryEquivalenceComparer.
                return DictionaryEquivalenceComparer<string, string>.Instance.Equals(invocationArguments, otherInvocationArguments);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((NameAndInvocationArguments) obj);
            }

            public override int GetHashCode()
            {
                // Only Name feeds the hash, which stays consistent with Equals because equal keys
                // have equal names. Keys that differ only by arguments share a hash and are told
                // apart by Equals.
                return Name?.GetHashCode() ?? 0;
            }
        }
    }
}
