/*
 * Routes test-management work through ITestManagementHttpClient by forwarding each call to the SDK
 * TestManagementHttpClient and blocking until it finishes. Methods without a result use Wait(),
 * and the others return .Result, so server errors surface as AggregateException. Suite-membership
 * and point queries are fixed. The test-run methods are virtual, so a subclass can override how
 * runs, results and attachments are published.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    /// <summary>
    /// A specialized version of the TestManagementHttpClient that can be abstracted with mocked entities for testing.
    /// </summary>
    public class TfsTestManagementHttpClient : ITestManagementHttpClient
    {
        protected readonly TestManagementHttpClient _testManagementHttpClient;

        public TfsTestManagementHttpClient(VssConnection vssConnection)
            : this (vssConnection.GetClient<TestManagementHttpClient>())
        {
        }

        public TestManagementHttpClient AsNative()
        {
            return _testManagementHttpClient;
        }

        public TfsTestManagementHttpClient(TestManagementHttpClient testManagementHttpClient)
        {
            _testManagementHttpClient = testManagementHttpClient;
        }


        /// <summary>
        /// testCaseIds is a single string, not a list, and it is forwarded unchanged to the server.
        /// </summary>
        public void RemoveTestCasesFromSuiteUrl(string teamProjectName, int testPlanId, int suiteId, string testCaseIds)
        {
            _testManagementHttpClient.RemoveTestCasesFromSuiteUrlAsync(teamProjectName, testPlanId, suiteId, testCaseIds).Wait();
        }

        public void AddTestCasesToSuite(string teamProjectName, int testPlanId, int suiteId, string testCaseIds)
        {
            _testManagementHttpClient.AddTestCasesToSuiteAsync(teamProjectName, testPlanId, suiteId, testCaseIds).Wait();
        }

        public List<SuiteTestCase> GetTestCases(string teamProjectName, int testPlanId, int testSuiteId)
        {
            return _testManagementHttpClient.GetTestCasesAsync(teamProjectName, testPlanId, testSuiteId).Result;
        }

        /// <summary>
        /// configurationId and witFields are passed by name, so the SDK's other optional point
        /// filters keep their defaults.
        /// </summary>
        public List<TestPoint> GetPoints(string teamProjectName, int testPlanId, int testSuiteId, string configurationId, string witFields)
        {
            return _testManagementHttpClient.GetPointsAsync(teamProjectName, testPlanId, testSuiteId,
                witFields: witFields,
                configurationId: configurationId).Result;
        }

        /// <summary>
        /// Returns the created run. Its Id is the testRunId that the update, result and attachment
        /// methods below take.
        /// </summary>
        public virtual TestRun CreateTestRun(RunCreateModel runCreateModel, string teamProjectName)
        {
            return _testManagementHttpClient.CreateTestRunAsync(runCreateModel, teamProjectName).Result;
        }

        public virtual TestRun UpdateTestRun(RunUpdateModel runUpdateModel, string teamProjectName, int testRunId)
        {
            return _testManagementHttpClient.UpdateTestRunAsync(runUpdateModel, teamProjectName, testRunId).Result;
        }

        /// <summary>
        /// Adds new results to an existing run. UpdateTestResults below changes results already
        /// stored in that run; both are keyed by testRunId.
        /// </summary>
        public virtual List<TestCaseResult> AddTestResultsToTestRun(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            return _testManagementHttpClient.AddTestResultsToTestRunAsync(testCaseResults, teamProjectName, testRunId).Result;
        }

        public virtual List<TestCaseResult> UpdateTestResults(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            return _testManagementHttpClient.UpdateTestResultsAsync(testCaseResults, teamProjectName, testRunId).Result;
        }

        public virtual TestAttachmentReference CreateTestRunAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId)
        {
            return _testManagementHttpClient.CreateTestRunAttachmentAsync(testAttachmentRequestModel, teamProjectName, testRunId).Result;
        }
    }
}
