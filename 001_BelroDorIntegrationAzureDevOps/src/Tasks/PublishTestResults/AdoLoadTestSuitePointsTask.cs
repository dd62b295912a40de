/*
 * Collects the test points of every loaded test suite for the chosen test run configuration into
 * the shared publish context. The configuration must already be on the context, or Perform throws
 * before tracing anything. Suites this instance has already handled are remembered, so if Perform
 * runs again on the same instance only newly added suites are queried, while the collected point
 * list keeps growing.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(ProcessingPhaseOrder.PostProcess, OnDemandResolved = true)]
    public class AdoLoadTestSuitePointsTask : BelroDorTaskBase
    {
        private AdoPublishTestResultContext _publishTestResultContext;
        /// <summary>
        /// Holds the suites whose points were already fetched, using the set's default equality for
        /// the reader; when Add returns false, the suite is skipped.
        /// </summary>
        private readonly HashSet<ITestSuiteReader> _processedSuites = new HashSet<ITestSuiteReader>();

        public override TaskResult Perform(CommandContext context)
        {
            var testRunConfiguration = _publishTestResultContext.Configuration;
            if (testRunConfiguration == null)
            {
                // This is thrown outside the try below, so it reaches the caller instead of
                // becoming a Failed result here.
                throw new BelroDorException(ErrorCode.TestRunConfigurationNotLoaded, "Test run configuration is not loaded.");
            }

            context.Tracer.TraceTaskStartMessage(this, $"Loading test points for configuration '{testRunConfiguration}'...");
            try
            {
                foreach (var testSuite in _publishTestResultContext.TestSuites)
                {
                    if (_processedSuites.Add(testSuite))
                    {
                        var testPoints = testSuite.GetTestPoints(testRunConfiguration);
                        // An empty result is only reported. When the suite has test cases, the
                        // note asks whether the configuration is assigned. When it has none, the
                        // note is left out if the context contains implicitly configured suites.
                        if (testPoints.Length == 0)
                        {
                            var testCaseCount = testSuite.GetTestCaseCount();
                            if (testCaseCount > 0)
                            {
                                context.Tracer.TraceTaskDoneMessage(this, $"Note: Test suite #{testSuite.Id} '{testSuite.Title}' loaded with {testCaseCount} test cases but no test points found for configuration '{testRunConfiguration}'. Is the configuration assigned to the test suite?", TraceHighlight.Warning);
                            }
                            else if (!_publishTestResultContext.ContainsImplicitlyConfiguredSuites)
                            {
                                context.Tracer.TraceTaskDoneMessage(this, $"Note: Test suite #{testSuite.Id} '{testSuite.Title}' contains 0 test cases. Have you synchronized the scenarios with push before?", TraceHighlight.Warning);
                            }
                        }
                        else
                        {
                            _publishTestResultContext.TestPoints.AddRange(testPoints);
                        }
                    }
                }

                // Failure needs at least one suite and no points across all suites, counting
                // points from earlier runs. With no suites at all, the task succeeds with 0
                // points.
                if (_publishTestResultContext.TestSuites.Any() && _publishTestResultContext.TestPoints.Count == 0)
                {
                    context.Tracer.TraceTaskDoneWithError(this, ErrorCode.TestPointsNotFound, $"None of the configured test suites contain any test point for configuration '{testRunConfiguration}'.");
                    return TaskResult.Failed;
                }

                context.Tracer.TraceTaskDoneMessage(this, $"{_publishTestResultContext.TestPoints.Count} test points loaded.");
                return TaskResult.Success;
            }
            catch (BelroDorException e)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", e);
                return TaskResult.Failed;
            }
        }

        public static bool ShouldLoadTestSuitePoints(CommandContext context)
        {
            // Returns false when there is no Azure DevOps publish context, and otherwise true as
            // soon as any suite has been loaded.
            var publishTestResultContext = context.PublishTestResultContext.AsAdoContext();
            if (publishTestResultContext == null)
            {
                return false;
            }

            return publishTestResultContext.TestSuites.Any();
        }
    }
}
