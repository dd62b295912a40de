/*
 * Wraps the test management REST client in blocking calls, each waiting on the async task through
 * Wait or Result. Adding and updating test results go through OperationBatchProcessor in slices
 * that start at TestResultBatchSize. A condition decides which failures mean the batch should
 * shrink, and callbacks log progress and record each shrink in telemetry. Virtual members and
 * protected fields let subclasses replace the batch size or the per-batch update call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.Utils;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public class TfsTestManagementHttpClient : ITestManagementHttpClient
    {
        /// <summary>
        /// This is null when the instance comes from the constructor that takes only the native
        /// client, which is why every use goes through ?.
        /// </summary>
        protected readonly IBelroDorTracer _tracer;

        protected readonly TestManagementHttpClient _testManagementHttpClient;

        /// <summary>
        /// Starting slice size for both result operations; it is virtual and nullable so subclasses
        /// can change it.
        /// </summary>
        protected virtual int? TestResultBatchSize => 1000;

        /// <summary>
        /// Chains to the other constructor to store the typed client taken from the connection,
        /// then sets the tracer.
        /// </summary>
        public TfsTestManagementHttpClient(VssConnection vssConnection, IBelroDorTracer tracer)
            : this(vssConnection.GetClient<TestManagementHttpClient>())
        {
            _tracer = tracer;
        }

        /// <summary>
        /// Exposes the wrapped client for calls this wrapper does not cover.
        /// </summary>
        public TestManagementHttpClient AsNative()
        {
            return _testManagementHttpClient;
        }

        public TfsTestManagementHttpClient(TestManagementHttpClient testManagementHttpClient)
        {
            _testManagementHttpClient = testManagementHttpClient;
        }

        public void RemoveTestCasesFromSuiteUrl(string teamProjectName, int testPlanId, int suiteId, string testCaseIds)
        {
            // Wait blocks until the request completes, and nothing is returned.
            _testManagementHttpClient.RemoveTestCasesFromSuiteUrlAsync(teamProjectName, testPlanId, suiteId, testCaseIds)
                .Wait();
        }

        public void AddTestCasesToSuite(string teamProjectName, int testPlanId, int suiteId, string testCaseIds)
        {
            _testManagementHttpClient.AddTestCasesToSuiteAsync(teamProjectName, testPlanId, suiteId, testCaseIds).Wait();
        }

        public List<SuiteTestCase> GetTestCases(string teamProjectName, int testPlanId, int testSuiteId)
        {
            return _testManagementHttpClient.GetTestCasesAsync(teamProjectName, testPlanId, testSuiteId).Result;
        }

        public List<TestPoint> GetPoints(string teamProjectName, int testPlanId, int testSuiteId, string configurationId,
            string witFields)
        {
            // The native call takes the field list before the configuration id, so the two are
            // passed in the reverse of this method's parameter order.
            return _testManagementHttpClient.GetPointsAsync(teamProjectName, testPlanId, testSuiteId, witFields,
                configurationId).Result;
        }

        public virtual TestRun CreateTestRun(RunCreateModel runCreateModel, string teamProjectName)
        {
            return _testManagementHttpClient.CreateTestRunAsync(runCreateModel, teamProjectName).Result;
        }

        public virtual TestRun UpdateTestRun(RunUpdateModel runUpdateModel, string teamProjectName, int testRunId)
        {
            return _testManagementHttpClient.UpdateTestRunAsync(runUpdateModel, teamProjectName, testRunId).Result;
        }

        /// <summary>
        /// batchIndex is zero-based, so index 1 logs "batch #2". The progress notice appears from
        /// the second batch on, never for the first.
        /// </summary>
        private void OnBatchOperation(string operation, int batchIndex, int start, int length)
        {
            _tracer?.LogVerbose($"{operation} in batch #{batchIndex + 1}, start: {start}, length: {length}");
            if (batchIndex > 0)
                _tracer?.TraceInformation("Still working, please wait...");
        }

        /// <summary>
        /// Reports the new, smaller batch size and the exception behind it to the verbose log, to
        /// the user and to telemetry.
        /// </summary>
        private void OnBatchDecrease(string operation, int batchSize, Exception exception)
        {
            _tracer?.LogVerbose(
                $"Decreasing batch size to {batchSize}, because of a {exception.GetType().Name}: {exception.Message}");
            _tracer?.TraceInformation("The test results seem to be bigger than usual, please wait...");
            TelemetryServiceEvents.TrackDecreaseTestResultBatchSize(TelemetryService.Instance, operation, batchSize,
                exception);
        }

        public virtual List<TestCaseResult> AddTestResultsToTestRun(TestCaseResult[] testCaseResults,
            string teamProjectName,
            int testRunId)
        {
            // Each slice arrives as an array, and the results the server returns are turned back
            // into an array for the processor to gather into the returned list.
            return OperationBatchProcessor.Process(testCaseResults,
                inputList => _testManagementHttpClient.AddTestResultsToTestRunAsync(inputList, teamProjectName, testRunId)
                    .Result.ToArray(),
                BatchDecreaseCondition, TestResultBatchSize,
                (batchIndex, start, length) => OnBatchOperation("Adding test results", batchIndex, start, length),
                (e, batchSize) => OnBatchDecrease("AddTestResultsToTestRun", batchSize, e));
        }

        public virtual List<TestCaseResult> UpdateTestResults(TestCaseResult[] testCaseResults, string teamProjectName,
            int testRunId)
        {
            // Uses the same batching as adding results, but each slice goes through
            // UpdateTestResultsInBatch so subclasses can change how one slice is sent.
            return OperationBatchProcessor.Process(testCaseResults,
                inputList =>
                    UpdateTestResultsInBatch(inputList, teamProjectName, testRunId).ToArray(),
                BatchDecreaseCondition, TestResultBatchSize,
                (batchIndex, start, length) => OnBatchOperation("Updating test results", batchIndex, start, length),
                (e, batchSize) => OnBatchDecrease("UpdateTestResults", batchSize, e));
        }

        protected bool BatchDecreaseCondition(Exception exception)
        {
            // Only an HTTP 413 response or a timeout counts as a reason to shrink. Any other
            // exception type, including other HTTP status codes, yields false.
            return (exception is VssServiceResponseException { HttpStatusCode: HttpStatusCode.RequestEntityTooLarge }) ||
                   (exception is TimeoutException);
        }

        /// <summary>
        /// Per-slice hook used by UpdateTestResults; the default sends the slice unchanged and
        /// blocks on the result.
        /// </summary>
        protected virtual List<TestCaseResult> UpdateTestResultsInBatch(TestCaseResult[] inputList, string teamProjectName, int testRunId)
        {
            return _testManagementHttpClient.UpdateTestResultsAsync(inputList, teamProjectName, testRunId).Result;
        }

        /// <summary>
        /// The attachment methods differ only in scope: a run, a result, an iteration of a result
        /// or a sub-result. Each one takes the ids of its enclosing run and result.
        /// </summary>
        public virtual TestAttachmentReference CreateTestRunAttachment(
            TestAttachmentRequestModel testAttachmentRequestModel,
            string teamProjectName, int testRunId)
        {
            return _testManagementHttpClient
                .CreateTestRunAttachmentAsync(testAttachmentRequestModel, teamProjectName, testRunId).Result;
        }

        public virtual TestAttachmentReference CreateTestResultAttachment(
            TestAttachmentRequestModel testAttachmentRequestModel,
            string teamProjectName, int testRunId, int testResultId)
        {
            return _testManagementHttpClient
                .CreateTestResultAttachmentAsync(testAttachmentRequestModel, teamProjectName, testRunId, testResultId)
                .Result;
        }

        public virtual TestAttachmentReference CreateTestIterationResultAttachment(
            TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId,
            int testResultId, int iterationId)
        {
            return _testManagementHttpClient.CreateTestIterationResultAttachmentAsync(testAttachmentRequestModel,
                teamProjectName, testRunId, testResultId, iterationId).Result;
        }

        public virtual TestAttachmentReference CreateTestSubResultAttachment(
            TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId,
            int testResultId, int subResultId)
        {
            return _testManagementHttpClient
                .CreateTestSubResultAttachmentAsync(testAttachmentRequestModel, teamProjectName, testRunId, testResultId,
                    subResultId).Result;
        }
    }
}
