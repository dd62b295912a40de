/*
 * Wrapper over test management calls: suite membership, the test cases and test points of a suite,
 * and test runs with their results and attachments. CreateTestRun yields the run whose id the
 * calls that add or update results, attach files or update the run all take.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    public interface ITestManagementHttpClient
    {
        /// <summary>
        /// testCaseIds is one string, so several ids go in one call; the Azure DevOps suite API
        /// takes them comma separated, e.g. "12,15".
        /// </summary>
        void RemoveTestCasesFromSuiteUrl(string teamProjectName, int testPlanId, int suiteId, string testCaseIds);
        void AddTestCasesToSuite(string teamProjectName, int testPlanId, int suiteId, string testCaseIds);
        List<SuiteTestCase> GetTestCases(string teamProjectName, int testPlanId, int testSuiteId);

        List<TestPoint> GetPoints(
            string teamProjectName,
            int testPlanId,
            int testSuiteId,
            string configurationId,
            string witFields);

        TestRun CreateTestRun(RunCreateModel runCreateModel, string teamProjectName);

        TestRun UpdateTestRun(
            RunUpdateModel runUpdateModel,
            string teamProjectName,
            int testRunId);

        List<TestCaseResult> AddTestResultsToTestRun(TestCaseResult[] testCaseResults, string teamProjectName,
            int testRunId);

        List<TestCaseResult> UpdateTestResults(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId);

        TestAttachmentReference CreateTestRunAttachment(TestAttachmentRequestModel testAttachmentRequestModel,
            string teamProjectName, int testRunId);
    }
}
