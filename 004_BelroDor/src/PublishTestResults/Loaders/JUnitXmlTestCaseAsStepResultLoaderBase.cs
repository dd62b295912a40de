/*
 * Another way to read JUnit XML, in which each testsuite becomes a single LocalTestResult and each
 * of its testcase elements becomes a step of that result. The steps are built with the base
 * class's per-case hooks. The suite's error message, stack trace, outcome and output are then
 * combined from those steps. This override does not call the base ProcessTestSuite, so the run's
 * name and start time are not taken from the suites. Suite properties, host name and class name
 * are also not copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Tracing;

namespace BelroDor.PublishTestResults.Loaders
{
    public abstract class JUnitXmlTestCaseAsStepResultLoaderBase : JUnitXmlResultLoaderBase
    {
        protected override void ProcessTestSuite(JUnitTestSuite testSuite, LocalTestRun localTestRun, TestResultLoaderProviderArgs args)
        {
            // The result's duration comes from the suite's own time attribute, not from the sum of
            // the step durations.
            var testResult = new LocalTestResult()
            {
                Duration = GetDuration(testSuite.Time), 
                Name = testSuite.Name
            };

            // A suite with no test cases is reported as Passed, and its StepResults is not
            // assigned.
            if (testSuite.TestCases != null && testSuite.TestCases.Any())
            {
                testResult.StepResults = new List<TestRunTestStepResult>();
                foreach (var testSuiteTestCase in testSuite.TestCases)
                {
                    testResult.StepResults.Add(new TestRunTestStepResult()
                    {
                        Outcome = GetOutcomeWithWarningOnUnknown(testSuiteTestCase.Status, testSuiteTestCase, args.Tracer),
                        ErrorMessage = GetErrorMessage(testSuiteTestCase),
                        ErrorStackTrace = GetErrorStackTrace(testSuiteTestCase),
                        StdOut = GetTestCaseSystemOut(testSuiteTestCase),
                        StdErr = GetTestCaseSystemErr(testSuiteTestCase),
                        Duration = GetDuration(testSuiteTestCase.Time),
                    });
                }

                // The combined fields are computed only after all the steps have been added,
                // because each one reads the full step list.
                testResult.ErrorMessage = GetErrorMessage(testResult.StepResults);
                testResult.ErrorStackTrace = GetErrorStackTrace(testResult.StepResults);
                testResult.Outcome = GetOutcomeFromSteps(testResult.StepResults, args.Tracer);
                testResult.StdOut = testResult.GetStdOutFromStepResults();
            }
            else
            {
                // An empty suite is given this outcome directly and is never passed through
                // GetOutcomeFromSteps.
                testResult.Outcome = TestOutcome.Passed;
            }

            localTestRun.TestResults.Add(testResult);
        }

        private TestOutcome GetOutcomeFromSteps(List<TestRunTestStepResult> testResultStepResults, IBelroDorTracer tracer)
        {
            var outcomesExcluded = new[]
            {
                TestOutcome.Unknown, 
                TestOutcome.PassedButRunAborted, 
                TestOutcome.NotRunnable, 
                TestOutcome.NotExecuted, 
                TestOutcome.Disconnected,
                TestOutcome.Warning
            };

            // Steps whose outcome is in the excluded set are ignored, and the lowest enum value
            // among the remaining outcomes is returned.
            var outcomes = testResultStepResults.Where(r => !outcomesExcluded.Contains(r.Outcome)).ToArray();
            if (outcomes.Length != 0)
            {
                return outcomes.Min(r => r.Outcome);
            }

            // Reached only when every step is in the excluded set. For example, steps [Warning,
            // NotExecuted] give Warning, the last step that is not NotExecuted.
            var lastExecutedStep = testResultStepResults.LastOrDefault(r => r.Outcome != TestOutcome.NotExecuted);
            if (lastExecutedStep != null)
            {
                return lastExecutedStep.Outcome;
            }

            // Reached only when every step is NotExecuted.
            tracer.TraceWarning(WarningCode.LoaderUnknownJUnitXmlOutcome, "Not specified test step result, will be treated as 'NotExecuted'");
            return TestOutcome.Unknown;
        }

        private string GetErrorMessage(List<TestRunTestStepResult> stepsResults)
        {
            // Messages are trimmed, blank ones are dropped, and the rest are joined with ", ". For
            // example, " a " and "b" give "a, b".
            var errorMessages = stepsResults
                .Select(s => s.ErrorMessage?.Trim())
                .Where(em => !string.IsNullOrEmpty(em))
                .ToArray();

            if (!errorMessages.Any())
            {
                return null;
            }

            return string.Join(", ", errorMessages);
        }

        private string GetErrorStackTrace(List<TestRunTestStepResult> stepsResults)
        {
            // Traces are trimmed and blank ones are dropped in the same way, but the rest are
            // joined with newlines so each trace keeps its own lines.
            var stackTraces = stepsResults
                .Select(s => s.ErrorStackTrace?.Trim())
                .Where(em => !string.IsNullOrEmpty(em))
                .ToArray();

            if (!stackTraces.Any())
            {
                return null;
            }

            return string.Join(Environment.NewLine, stackTraces);
        }
    }
}
