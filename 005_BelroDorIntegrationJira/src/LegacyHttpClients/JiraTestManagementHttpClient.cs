/*
 * Satisfies ITestManagementHttpClient with members that each throw NotImplementedException, so any
 * suite, test point, run, result or attachment call routed to this class fails at once. The class
 * holds no state and needs no order of calls. A flow that creates a run, adds results and then
 * attaches files stops with an exception at its first step. Callers that expect a TestRun, a list
 * or a TestAttachmentReference never receive a value, not even null.
 */
namespace BelroDor.Integration.Jira.LegacyHttpClients
{
    using System;
    using System.Collections.Generic;
    using Microsoft.TeamFoundation.TestManagement.WebApi;
    using BelroDor.AzureDevOps.TfsIntegration.Services;

    public class JiraTestManagementHttpClient : ITestManagementHttpClient
    {
        /// <summary>
        /// Throws before the test case id string is read, so its format is never checked here.
        /// </summary>
        public void RemoveTestCasesFromSuiteUrl(string teamProjectName, int testPlanId, int suiteId, string testCaseIds) => throw new NotImplementedException();

        public void AddTestCasesToSuite(string teamProjectName, int testPlanId, int suiteId, string testCaseIds) => throw new NotImplementedException();

        public List<SuiteTestCase> GetTestCases(string teamProjectName, int testPlanId, int testSuiteId) => throw new NotImplementedException();

        public List<TestPoint> GetPoints(string teamProjectName, int testPlanId, int testSuiteId, string configurationId, string witFields)
            => throw new NotImplementedException();

        /// <summary>
        /// No TestRun is created, so no run id exists to pass to UpdateTestRun or to the result and
        /// attachment members below.
        /// </summary>
        public TestRun CreateTestRun(RunCreateModel runCreateModel, string teamProjectName) => throw new NotImplementedException();

        public TestRun UpdateTestRun(RunUpdateModel runUpdateModel, string teamProjectName, int testRunId) => throw new NotImplementedException();

        public List<TestCaseResult> AddTestResultsToTestRun(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId) => throw new NotImplementedException();

        public List<TestCaseResult> UpdateTestResults(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId) => throw new NotImplementedException();

        public TestAttachmentReference CreateTestRunAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId)
            => throw new NotImplementedException();

        /// <summary>
        /// Every attachment overload throws the same way, whatever run, result or iteration ids it
        /// is given.
        /// </summary>
        public TestAttachmentReference CreateTestResultAttachment(
            TestAttachmentRequestModel testAttachmentRequestModel,
            string teamProjectName,
            int testRunId,
            int testResultId) => throw new NotImplementedException();

        public TestAttachmentReference CreateTestIterationResultAttachment(
            TestAttachmentRequestModel testAttachmentRequestModel,
            string teamProjectName,
            int testRunId,
            int testResultId,
            int iterationId) => throw new NotImplementedException();
    }
}
