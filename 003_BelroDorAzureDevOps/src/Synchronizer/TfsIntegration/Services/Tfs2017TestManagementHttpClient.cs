/*
 * Defers test run creation so that the run is created on the server together with its test points.
 * CreateTestRun only records the request under a negative placeholder id. AddTestResultsToTestRun
 * then builds the real run from that request and from the points of the results. The other
 * run-related overrides translate placeholder ids to real ones, so callers must add results before
 * they update results, attach files or update the run under a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    public class Tfs2017TestManagementHttpClient : TfsTestManagementHttpClient
    {
        /// <summary>
        /// Pending run requests keyed by placeholder id. Entries are never removed, so Count only
        /// grows and each placeholder is distinct.
        /// </summary>
        private readonly Dictionary<int, RunCreateModel> _testRunsToCreate = new Dictionary<int, RunCreateModel>();
        /// <summary>
        /// Maps each placeholder id to the server id of the run created for it;
        /// AddTestResultsToTestRun fills it.
        /// </summary>
        private readonly Dictionary<int, int> _testRunsCreated = new Dictionary<int, int>();

        public Tfs2017TestManagementHttpClient(VssConnection vssConnection) : base(vssConnection)
        {
        }

        public Tfs2017TestManagementHttpClient(TestManagementHttpClient testManagementHttpClient) : base(testManagementHttpClient)
        {
        }

        public override TestRun CreateTestRun(RunCreateModel runCreateModel, string teamProjectName)
        {
            // Placeholders count down from -1: the first call gets -1, the second -2, and so on,
            // so they cannot collide with positive server ids.
            var tmpId = -(_testRunsToCreate.Count + 1);
            _testRunsToCreate.Add(tmpId, runCreateModel);
            return new TestRun {Id = tmpId};
        }

        public override List<TestCaseResult> AddTestResultsToTestRun(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            // Throws KeyNotFoundException unless testRunId is a placeholder returned by
            // CreateTestRun.
            var testRunToCreate = _testRunsToCreate[testRunId];
            // Only the name, plan, build, comment, start date, platform and flavor come from the
            // recorded request. Point ids are parsed from each result's TestPoint.Id, a missing
            // build becomes 0, and the remaining arguments are empty strings or null.
            var webApiRunCreateModel = new RunCreateModel(
                testRunToCreate.Name,
                "",
                testCaseResults.Select(tr => int.Parse(tr.TestPoint.Id)).ToArray(),
                testRunToCreate.Plan,
                (ShallowReference)null,
                testRunToCreate.Build == null ? 0 : int.Parse(testRunToCreate.Build.Id),
                "",
                false,
                "",
                "",
                "",
                "",
                "",
                testRunToCreate.Comment,
                "",
                testRunToCreate.StartDate,
                "",
                (int[])null,
                (RunFilter)null,
                (ShallowReference)null,
                (DtlEnvironmentDetails)null,
                (IdentityRef)null,
                testRunToCreate.BuildPlatform,
                testRunToCreate.BuildFlavor,
                "",
                "",
                (TimeSpan?)null,
                "",
                (ShallowReference)null);

            // The base call creates the run on the server, and its real id is recorded so that
            // later calls under the placeholder reach this run.
            var testRun = base.CreateTestRun(webApiRunCreateModel, teamProjectName);
            _testRunsCreated[testRunId] = testRun.Id;

            // Blocks on the task, so a failure surfaces as an AggregateException. The server-side
            // results are fetched because the passed results have no ids yet.
            var createdTestResults = _testManagementHttpClient.GetTestResultsAsync(teamProjectName, testRun.Id).Result;
            //retrieve the ids of the created test results and update testCaseResults
            foreach (var testCaseResult in testCaseResults)
            {
                // Results are matched by test point id, so results sharing a test case stay distinct.
                var createdTestCaseResult = createdTestResults.FirstOrDefault(r => r.TestPoint?.Id == testCaseResult.TestPoint.Id);
                if (createdTestCaseResult == null)
                    throw new InvalidOperationException($"Could not find test result for test point {testCaseResult.TestPoint.Id} in test run {testRun.Id}");
                // Writing the server id back onto the caller's object lets the update below
                // address each server result.
                testCaseResult.Id = createdTestCaseResult.Id;
            }
            // Returns the list from the update response, not the array that was passed in.
            return _testManagementHttpClient.UpdateTestResultsAsync(testCaseResults, teamProjectName, testRun.Id).Result;
        }

        public override List<TestCaseResult> UpdateTestResults(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            // A negative id is a placeholder and resolves only after AddTestResultsToTestRun has
            // run for it; otherwise the lookup throws KeyNotFoundException. Positive ids pass
            // through unchanged.
            if (testRunId < 0)
                testRunId = _testRunsCreated[testRunId];
            return base.UpdateTestResults(testCaseResults, teamProjectName, testRunId);
        }

        public override TestAttachmentReference CreateTestRunAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId)
        {
            // Uses the same placeholder translation as UpdateTestResults.
            if (testRunId < 0)
                testRunId = _testRunsCreated[testRunId];
            return base.CreateTestRunAttachment(testAttachmentRequestModel, teamProjectName, testRunId);
        }

        public override TestRun UpdateTestRun(RunUpdateModel runUpdateModel, string teamProjectName, int testRunId)
        {
            // Uses the same placeholder translation as UpdateTestResults.
            if (testRunId < 0)
                testRunId = _testRunsCreated[testRunId];
            return base.UpdateTestRun(runUpdateModel, teamProjectName, testRunId);
        }
    }
}
