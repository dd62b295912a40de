/*
 * Puts off creating a test run until its results are known. CreateTestRun only stores the model
 * and returns a negative placeholder id. The first AddTestResultsToTestRun creates the real run
 * from that model, using the results' test point ids, and records how the placeholder maps to the
 * real id. It then reads the server-made results and copies their ids onto the supplied results by
 * test point. Run updates and run attachments translate placeholder ids through the same map and
 * throw if that add has not happened yet. Attachments on results, iterations and sub-results are
 * not sent and return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public class Tfs2017TestManagementHttpClient : Tfs2018TestManagementHttpClient
    {
        /// <summary>
        /// Maps each placeholder id to the model it was created from; entries are never removed.
        /// </summary>
        private readonly Dictionary<int, RunCreateModel> _testRunsToCreate = new Dictionary<int, RunCreateModel>();
        /// <summary>
        /// Maps a placeholder id to the real run id, once the first add has created the run.
        /// </summary>
        private readonly Dictionary<int, int> _testRunsCreated = new Dictionary<int, int>();

        public Tfs2017TestManagementHttpClient(VssConnection vssConnection, IBelroDorTracer tracer)
            : base(vssConnection, tracer)
        {
        }

        private int EnsureRealTestRunId(int testRunId)
        {
            // A non-negative id is already real and passes through unchanged.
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
            // we can't actually create a test run on TFS2017 without an initial test result set
            //   store this away and create the actual run once we have that test result set
            int tempId = -(_testRunsToCreate.Count + 1);
            // Ids go -1, -2, and so on; with two runs already stored, the next one gets -3. Since
            // nothing is removed, they never repeat within one instance.
            _testRunsToCreate.Add(tempId, runCreateModel);
            // Only Id is set on the returned run.
            return new TestRun { Id = tempId }; 
        }

        private int EnsureRealTestRunCreated(int testRunId, TestCaseResult[] testCaseResults, string teamProjectName)
        {
            // A real id means the run already exists, so nothing is created.
            if (testRunId >= 0)
            {
                return testRunId;
            }

            // A second add for the same placeholder throws.
            if (_testRunsCreated.ContainsKey(testRunId))
            {
                throw new NotSupportedException("Tfs2017TestManagementHttpClient does not support multiple AddTestResultsToTestRun calls");
            }

            // A negative id that CreateTestRun never issued throws KeyNotFoundException here.
            var runCreateModel = _testRunsToCreate[testRunId];
            var name = runCreateModel.Name;
            var webApplicationUrl = "";
            var plan = runCreateModel.Plan;
            var startDate = runCreateModel.StartDate;
            var automated = runCreateModel.Automated;
            // Every result must carry a TestPoint with a numeric Id, or this throws.
            var pointIds = testCaseResults.Select(tr => int.Parse(tr.TestPoint.Id)).ToArray();
            // The plan reference is passed in the test-environment position.
            var testEnvironment = plan;
            ShallowReference testSettings = null;
            var comment = runCreateModel.Comment;
            var buildPlatform = runCreateModel.BuildPlatform;
            var buildFlavor = runCreateModel.BuildFlavor;
            // Positional constructor: the build id is parsed from Build.Id, or set to 0 when there
            // is no build, and most other fields are empty or null.
            var runModel = new RunCreateModel(name,
                webApplicationUrl,
                pointIds,
                testEnvironment,
                testSettings,
                runCreateModel.Build == null ? 0 : int.Parse(runCreateModel.Build.Id),
                "", 
                automated, 
                "", 
                "", 
                "", 
                "", 
                "", 
                comment, 
                "", 
                startDate, 
                "", 
                null, 
                null, 
                null, 
                null, 
                null, 
                buildPlatform, 
                buildFlavor, 
                "", 
                "", 
                null, 
                "", 
                null);
            var runCreated = base.CreateTestRun(runModel, teamProjectName);
            // Records the mapping so later calls with the placeholder reach the real run.
            _testRunsCreated[testRunId] = runCreated.Id;
            return runCreated.Id;
        }

        public override List<TestCaseResult> AddTestResultsToTestRun(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            // After this, testRunId is always a real id.
            testRunId = EnsureRealTestRunCreated(testRunId, testCaseResults, teamProjectName);

            // we need to get the real ids generated for the test results we just created as we cannot send them back in our original format
            var createdTestResults = _testManagementHttpClient.GetTestResultsAsync(teamProjectName, testRunId).Result;
            // Matching is by test point id and takes the first match, so two inputs with the same
            // point receive the same result id.
            foreach (var testCaseResult in testCaseResults)
            {
                var createdResult = createdTestResults.FirstOrDefault(r => testCaseResult.TestPoint.Id.Equals(r.TestPoint?.Id));
                if (createdResult == null)
                {
                    // Every supplied result must have a server result with the same test point,
                    // otherwise this throws.
                    throw new InvalidOperationException($"Could not find test result for test point {testCaseResult.TestPoint.Id} in test run {testRunId}");
                }

                // Writes the server's id into the caller's object, so the update below targets
                // that result.
                testCaseResult.Id = createdResult.Id;
            }

            // Calls this class's UpdateTestResults, where the now-real id passes through the
            // placeholder mapping unchanged.
            return UpdateTestResults(testCaseResults, teamProjectName, testRunId);
        }

        public override List<TestCaseResult> UpdateTestResults(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            // A placeholder id is swapped for the real id; a placeholder whose run does not exist
            // yet throws.
            testRunId = EnsureRealTestRunId(testRunId);
            return base.UpdateTestResults(testCaseResults, teamProjectName, testRunId);
        }

        public override TestAttachmentReference CreateTestRunAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId)
        {
            // The same placeholder translation is applied before attaching to the run.
            testRunId = EnsureRealTestRunId(testRunId);
            return base.CreateTestRunAttachment(testAttachmentRequestModel, teamProjectName, testRunId);
        }
        public override TestRun UpdateTestRun(RunUpdateModel runUpdateModel, string teamProjectName, int testRunId)
        {
            // The same placeholder translation is applied before updating the run.
            testRunId = EnsureRealTestRunId(testRunId);
            return base.UpdateTestRun(runUpdateModel, teamProjectName, testRunId);
        }

        public override TestAttachmentReference CreateTestResultAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId, int testResultId)
        {
            // as we currently have no way of generating proper IDs for all of these results, none of these are supported on TFS2017 as there is no way of retrieving results afterwards
            return null;
        }

        public override TestAttachmentReference CreateTestIterationResultAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId, int testResultId, int iterationId)
        {
            // Returns null without sending, as for result attachments.
            return null;
        }

        public override TestAttachmentReference CreateTestSubResultAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId, int testResultId, int subResultId)
        {
            // Returns null without sending, as for result attachments.
            return null;
        }
    }
}
