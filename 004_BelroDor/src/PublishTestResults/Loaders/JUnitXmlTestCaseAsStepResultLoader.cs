/*
 * Treats each testsuite as one test whose testcases are its steps. For each suite it builds one
 * definition and one result named after the suite, with the suite time as duration. Each testcase
 * becomes a step result through the base class's mapping hooks. The result's error message, stack
 * trace, outcome and stdout are then aggregated from the steps. A suite with no test cases is
 * recorded as passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Tracing;

namespace BelroDor.PublishTestResults.Loaders
{
    public abstract class JUnitXmlTestCaseAsStepResultLoader: JUnitXmlResultLoader
    {
        protected override void ProcessTestSuite(JUnitTestSuite testSuite, LocalTestRun result, TestResultLoaderProviderArgs args)
        {
            var testResult = new TestRunTestResult
            {
                Duration = GetDuration(testSuite.Time),
                Name = testSuite.Name
            };
   
            // assumption: testsuite is a scenario so testsuite with testcases are steps
            if(testSuite.TestCases == null || !testSuite.TestCases.Any())
            {
                testResult.Outcome = TestOutcome.Passed;
            }
            else
            {
                // The base GetStepResults hook is bypassed; steps are built directly here.
                testResult.StepResults = new List<TestRunTestStepResult>();
                foreach(var testCase in testSuite.TestCases)
                {
                    testResult.StepResults.Add(new TestRunTestStepResult
                    {
                        Outcome = GetOutcomeWithWarningOnUnknown(testCase.Status, testCase, args.Tracer),
                        ErrorMessage = GetErrorMessage(testCase),
                        ErrorStackTrace = GetErrorStackTrace(testCase),
                        StdOut = GetTestCaseSystemOut(testCase),
                        StdErr = GetTestCaseSystemErr(testCase),
                        Duration = GetDuration(testCase.Time)
                    });
                }

                // Aggregate errors from all steps into single message
                testResult.ErrorMessage = GetErrorMessage(testResult.StepResults);
                testResult.ErrorStackTrace = GetErrorStackTrace(testResult.StepResults);
                // Computed after all steps exist, since the outcome depends on the whole list.
                testResult.Outcome = GetOutcomeFromSteps(testResult.StepResults, args.Tracer);
                testResult.StdOut = TestRunTestResult.GetAggregatedStdOut(testResult.StepResults);
            }

            var testDefinition = new TestRunTestDefinition
            {
                Name = testSuite.Name
            };
            testDefinition.Results.Add(testResult);
            result.TestDefinitions.Add(testDefinition);
        }

        private TestOutcome GetOutcomeFromSteps(List<TestRunTestStepResult> testResultStepResults, IBelroDorTracer tracer)
        {
            // Outcomes treated as neutral, so they never decide the result while any decisive step
            // exists.
            TestOutcome[] outcomesExcluded = new TestOutcome[]
            {
                TestOutcome.Unknown,
                TestOutcome.PassedButRunAborted,
                TestOutcome.NotRunnable,
                TestOutcome.NotExecuted,
                TestOutcome.Disconnected,
                TestOutcome.Warning
            };
            var stepResults = testResultStepResults.Where(r => !outcomesExcluded.Contains(r.Outcome)).ToArray();
            if(stepResults.Length > 0)
            {
                // The lowest enum value among decisive steps wins, so the ordering of TestOutcome
                // decides which step dominates the scenario.
                return stepResults.Min(r => r.Outcome);
            }
            // When every step is neutral, the last one that isn't NotExecuted is used: steps
            // [Warning, NotExecuted] give Warning.
            var result = testResultStepResults?.LastOrDefault(r => r.Outcome != TestOutcome.NotExecuted)?.Outcome;
            if(result != null)
            {
                return result.Value;
            }
            // Reached when all steps are NotExecuted; the returned Unknown then passes through to
            // the result.
            tracer?.TraceWarning(WarningCode.LoaderUnknownJUnitXmlOutcome, "Not specified test step result, will be treated as 'NotExecuted'");
            return TestOutcome.Unknown;
        }

        private string GetErrorMessage(List<TestRunTestStepResult> stepsResults)
        {
            // Messages are trimmed and blank ones dropped: "a " and " b" give "a, b"; null if no
            // step has one.
            var allMessages = stepsResults.Select(s => s.ErrorMessage?.Trim()).Where(em => !string.IsNullOrEmpty(em)).ToArray();
            if (!allMessages.Any())
                return null;
            return string.Join(", ", allMessages);
        }

        private string GetErrorStackTrace(List<TestRunTestStepResult> stepsResults)
        {
            var allStackTraces = stepsResults.Select(s => s.ErrorStackTrace?.Trim()).Where(em => !string.IsNullOrEmpty(em)).ToArray();
            if (!allStackTraces.Any())
                return null;
            // Stack traces are joined one per line instead of with commas.
            return string.Join(Environment.NewLine, allStackTraces);
        }
    }
}
