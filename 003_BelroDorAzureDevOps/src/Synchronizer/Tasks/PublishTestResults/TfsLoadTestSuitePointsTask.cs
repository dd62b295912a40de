/*
 * Collects the test points of every suite already in the publish context for the configured test
 * run configuration, and adds them to the context's point list. Suites that yield no usable points
 * are skipped with a warning. The task fails with FailedAndQuit only when suites exist but none
 * contributed a point, or when a BelroDorException is raised. Its predicate runs the task only
 * when a publish context exists and holds at least one suite.
 */
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.PublishTestResults
{
    [BelroDorTask(2, OnDemandResolved = true)]
    public class TfsLoadTestSuitePointsTask : BelroDorTaskBase
    {
        private readonly TestCaseManager _testCaseManager;
        private readonly PublishTestResultContext _publishTestResultContext;

        public TfsLoadTestSuitePointsTask(PublishTestResultContext publishTestResultContext, TestCaseManager testCaseManager)
        {
            _publishTestResultContext = publishTestResultContext;
            _testCaseManager = testCaseManager;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            var testRunConfiguration = _publishTestResultContext.Configuration;
            context.Tracer.TraceTaskStartMessage(this, $"Loading test points for configuration '{testRunConfiguration}'...");

            try
            {
                foreach (var testSuiteReader in _publishTestResultContext.TestSuites)
                {
                    var testPoints = testSuiteReader.GetTestPoints(testRunConfiguration);

                    // The server-side test case count is queried only when no points came back; a
                    // suite that has cases but no points is skipped with a hint about assigning
                    // the configuration.
                    if (testPoints.Length == 0 && _testCaseManager.LoadTestSuiteTestCaseCount(testSuiteReader.TestPlanId, testSuiteReader.Id) > 0)
                    {
                        context.Tracer.TraceTaskDoneMessage(this, $"Warning: Test suite #{testSuiteReader.Id} '{testSuiteReader.Title}' loaded with {testSuiteReader.TestCaseCount} test cases but no test points found for configuration '{testRunConfiguration}'. Is the configuration assigned to the test suite?", TraceHighlight.Warning);
                        continue;
                    }

                    // A suite whose reader reports zero test cases is skipped, even if points were
                    // returned for it.
                    if (testSuiteReader.TestCaseCount == 0)
                    {
                        context.Tracer.TraceTaskDoneMessage(this, $"Warning: Test suite #{testSuiteReader.Id} '{testSuiteReader.Title}' contains 0 test cases. Have you synchronized the scenarios with push before?", TraceHighlight.Warning);
                        continue;
                    }

                    _publishTestResultContext.TestPoints.AddRange(testPoints);
                }

                // Example: suite S1 with 3 points and suite S2 with no points but 5 cases give one
                // warning and 3 loaded points; if S1 also had no points, the task quits here.
                if (_publishTestResultContext.TestSuites.Any() && _publishTestResultContext.TestPoints.Count == 0)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Error: None of the configured test suites contain any test point for configuration '{testRunConfiguration}'.", TraceHighlight.Error);
                    return TaskResult.FailedAndQuit;
                }

                context.Tracer.TraceTaskDoneMessage(this, $"{_publishTestResultContext.TestPoints.Count} test points loaded.", TraceHighlight.Success);
                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndQuit;
            }
        }

        public static bool ShouldLoadTestSuitePoints(SynchronizationContext context)
        {
            // Without a publish context there are no suites to read points from, so the task is
            // not wanted.
            var publishTestResultContext = context.PublishTestResultContext;
            if (publishTestResultContext == null)
            {
                return false;
            }

            return publishTestResultContext.TestSuites.Any();
        }
    }
}
