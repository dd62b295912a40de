/*
 * Lets callers work with test runs on a server through a two-step flow even though a run is
 * created only once its results arrive. CreateTestRun does not contact the server: it stores the
 * requested model under a negative virtual ID and returns a run carrying that ID. The first
 * AddTestResultsToTestRun call for a virtual ID creates the real run through the base class, using
 * the point IDs of the results being added, and records the mapping. UpdateTestResults,
 * CreateTestRunAttachment and UpdateTestRun then translate a virtual ID to the real one, so they
 * must come after that first results call.
 */
using BelroDor.Tracing;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    /// <summary>
    /// Overrides and translates run IDs; everything not overridden here is inherited from
    /// Tfs2018TestManagementHttpClient unchanged.
    /// </summary>
    public class Tfs2017TestManagementHttpClient : Tfs2018TestManagementHttpClient
    {
        public Tfs2017TestManagementHttpClient(VssConnection vssConnection, IBelroDorTracer tracer) : base(vssConnection, tracer)
        {
        }

        /// <summary>
        /// Pending run models keyed by virtual ID. Entries are never removed, so the count only
        /// grows and each new virtual ID is one lower than the previous one.
        /// </summary>
        private readonly Dictionary<int, RunCreateModel> _testRunsToCreate = new Dictionary<int, RunCreateModel>();
        /// <summary>
        /// Virtual ID to server-assigned run ID. A key is present only after the real run has been
        /// created, which is how repeated results calls for the same virtual ID are detected.
        /// </summary>
        private readonly Dictionary<int, int> _testRunsCreated = new Dictionary<int, int>();

        /// <summary>
        /// Non-negative IDs are treated as real and returned unchanged; a negative ID must already
        /// have been mapped by AddTestResultsToTestRun, otherwise this throws.
        /// </summary>
        private int EnsureRealTestRunId(int testRunId)
        {
            if (testRunId < 0)
            {
                if (!_testRunsCreated.ContainsKey(testRunId))
                {
                    throw new InvalidOperationException("The AddTestResultsToTestRun method must be called on Tfs2017TestManagementHttpClient before performing this operation.");
                }

                testRunId = _testRunsCreated[testRunId];
            }

            return testRunId;
        }

        public override TestRun CreateTestRun(RunCreateModel runCreateModel, string teamProjectName)
        {
            // With no runs requested yet this yields -1, then -2, -3 and so on, so virtual IDs
            // never collide with real IDs, which are non-negative.
            var virtualTestRunId = -(_testRunsToCreate.Count + 1);
            _testRunsToCreate.Add(virtualTestRunId, runCreateModel);
            return new TestRun { Id = virtualTestRunId };
        }

        /// <summary>
        /// Returns the real run ID, creating the run on the first results call for a virtual ID; a
        /// second call with the same virtual ID throws NotSupportedException.
        /// </summary>
        private int EnsureRealTestRunCreated(int testRunId, TestCaseResult[] testCaseResults, string teamProjectName)
        {
            if (testRunId >= 0)
            {
                return testRunId;
            }

            if (_testRunsCreated.ContainsKey(testRunId))
            {
                throw new NotSupportedException("Tfs2017TestManagementHttpClient does not support multiple AddTestResultsToTestRun calls");
            }

            // A negative ID that CreateTestRun never returned raises KeyNotFoundException here.
            var runCreateModel = _testRunsToCreate[testRunId];
            // Only the name, plan, build ID, automated flag, comment, start date, build platform
            // and flavor are carried over from the stored model. Point IDs come from the results,
            // parsed from their string IDs, or null when no result has a test point; a missing
            // build becomes build ID 0.
            var realRunCreateModel = new RunCreateModel(
                runCreateModel.Name,
                "",
                testCaseResults.Any(tr => tr.TestPoint != null) ? testCaseResults.Where(tr => tr.TestPoint != null).Select(tr => int.Parse(tr.TestPoint.Id)).ToArray() : null,
                runCreateModel.Plan,
                null,
                runCreateModel.Build == null ? 0 : int.Parse(runCreateModel.Build.Id),
                "",
                runCreateModel.Automated,
                "",
                "",
                "",
                "",
                "",
                runCreateModel.Comment,
                "",
                runCreateModel.StartDate,
                "",
                null,
                null,
                null,
                null,
                null,
                runCreateModel.BuildPlatform,
                runCreateModel.BuildFlavor,
                "",
                "",
                null,
                "",
                null);
            var testRun = base.CreateTestRun(realRunCreateModel, teamProjectName);
            // Recording the mapping lets later calls that pass the virtual ID reach the real run.
            _testRunsCreated[testRunId] = testRun.Id;
            return testRun.Id;
        }

        public override List<TestCaseResult> AddTestResultsToTestRun(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            testRunId = EnsureRealTestRunCreated(testRunId, testCaseResults, teamProjectName);

            // Results without a test point are posted first and results with one are appended
            // after them, so the returned list is not in input order.
            var testCaseResultsNoTestPoint = testCaseResults.Where(tr => tr.TestPoint == null).ToArray();
            var testCaseResultsWithTestPoint = testCaseResults.Where(tr => tr.TestPoint != null).ToArray();

            var results = new List<TestCaseResult>();

            if (testCaseResultsNoTestPoint.Any())
            {
                results.AddRange(base.AddTestResultsToTestRun(testCaseResultsNoTestPoint, teamProjectName, testRunId));
            }

            // In TFS 2017, the AddTestResultsToTestRun method fails sometimes when it tries to automatically create a test run with
            // test points. As a workaround, we take these results as test cases without test points instead and then do a separate
            // call to update these results.
            if (testCaseResultsWithTestPoint.Any())
            {
                // Blocks on the async call and reads back the results already present in the run,
                // whose IDs are needed for the update below.
                var existingTestResults = _testManagementHttpClient.GetTestResultsAsync(teamProjectName, testRunId).Result;
                foreach (var testCaseResult in testCaseResultsWithTestPoint)
                {
                    // Matched by test case ID and test point ID, so results that share a test case
                    // but have different test points each get their own result ID.
                    var existingResult = existingTestResults.FirstOrDefault(r => r.TestCase.Id.Equals(testCaseResult.TestCase.Id) && r.TestPoint != null && string.Equals(r.TestPoint.Id, testCaseResult.TestPoint.Id));
                    if (existingResult == null)
                    {
                        throw new InvalidOperationException(string.Format("Could not find test result for test point {0} in test run {1}", testCaseResult.TestPoint.Id, testRunId));
                    }

                    // Writes the server result ID onto the caller's own result objects, which the
                    // update call requires.
                    testCaseResult.Id = existingResult.Id;
                }

                // Goes through this class's UpdateTestResults override; the ID is already real at
                // this point, so it passes through unchanged.
                results.AddRange(UpdateTestResults(testCaseResultsWithTestPoint, teamProjectName, testRunId));
            }

            return results;
        }

        public override List<TestCaseResult> UpdateTestResults(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            testRunId = EnsureRealTestRunId(testRunId);
            return base.UpdateTestResults(testCaseResults, teamProjectName, testRunId);
        }

        public override TestAttachmentReference CreateTestRunAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId)
        {
            testRunId = EnsureRealTestRunId(testRunId);
            return base.CreateTestRunAttachment(testAttachmentRequestModel, teamProjectName, testRunId);
        }

        public override TestRun UpdateTestRun(RunUpdateModel runUpdateModel, string teamProjectName, int testRunId)
        {
            testRunId = EnsureRealTestRunId(testRunId);
            return base.UpdateTestRun(runUpdateModel, teamProjectName, testRunId);
        }

        /// <summary>
        /// Returns null without calling the base, so no result attachment is created through this
        /// client; the two overrides below do the same for iteration and subresult attachments.
        /// </summary>
        public override TestAttachmentReference CreateTestResultAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId, int testResultId)
        {
            return null;
        }

        public override TestAttachmentReference CreateTestIterationResultAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId, int testResultId, int iterationId)
        {
            return null;
        }

        public override TestAttachmentReference CreateTestSubResultAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId, int testResultId, int subResultId)
        {
            return null;
        }
    }
}
