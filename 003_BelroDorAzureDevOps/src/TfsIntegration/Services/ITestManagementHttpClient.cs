using Microsoft.TeamFoundation.TestManagement.WebApi;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    /// <summary>
    /// TestManagementHttpClient interface
    /// </summary>
    public interface ITestManagementHttpClient
    {
        #region TestPlan
        /// <summary>
        /// Removes the test cases from suite.
        /// </summary>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testPlanId">ID of the test plan that contains the suites.</param>
        /// <param name="suiteId">ID of the suite to get.</param>
        /// <param name="testCaseIds">A comma separated list of IDs of the test cases to remove.</param>
        void RemoveTestCasesFromSuiteUrl(string teamProjectName, int testPlanId, int suiteId, string testCaseIds);

        /// <summary>
        /// Adds the test cases to suite.
        /// </summary>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testPlanId">ID of the test plan that contains the suites.</param>
        /// <param name="suiteId">ID of the suite to get.</param>
        /// <param name="testCaseIds">A comma separated list of IDs of the test cases to add.</param>
        void AddTestCasesToSuite(string teamProjectName, int testPlanId, int suiteId, string testCaseIds);

        /// <summary>
        /// Gets a test cases from test suite.
        /// </summary>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testPlanId">ID of the test plan that contains the suites.</param>
        /// <param name="testSuiteId">ID of the suite to get.</param>
        /// <returns>List of <see cref="SuiteTestCase"/></returns>
        List<SuiteTestCase> GetTestCases(string teamProjectName, int testPlanId, int testSuiteId);

        /// <summary>
        /// Gets the points.
        /// </summary>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testPlanId">ID of the test plan that contains the suites.</param>
        /// <param name="testSuiteId">ID of the test suite points to get.</param>
        /// <param name="configurationId">Fetches results filtered by configuration</param>
        /// <param name="witFields">Comma separated list of work item field names.</param>
        /// <returns>List of <see cref="TestPoint"/></returns>
        List<TestPoint> GetPoints(string teamProjectName, int testPlanId, int testSuiteId, string configurationId, string witFields);
        #endregion

        #region TestResults
        /// <summary>
        /// Create a new test run.
        /// </summary>
        /// <param name="runCreateModel">A TestRunCreateModel containing run details.</param>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <returns>The test run create model.</returns>
        TestRun CreateTestRun(RunCreateModel runCreateModel, string teamProjectName);

        /// <summary>
        /// Updates an existing run.
        /// </summary>
        /// <param name="runUpdateModel">A TestRunUpdateModel containing details to update in a Test Run.</param>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testRunId">ID of the run to update.</param>
        /// <returns>The test run.</returns>
        TestRun UpdateTestRun(RunUpdateModel runUpdateModel, string teamProjectName, int testRunId);

        /// <summary>
        /// Add test results to a test run.
        /// </summary>
        /// <param name="testCaseResults">List of test cases.</param>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testRunId">ID of the run to update.</param>
        /// <returns>List of test run results <see cref="TestCaseResult"/></returns>
        List<TestCaseResult> AddTestResultsToTestRun(TestCaseResult[] testCaseResults 
            , string teamProjectName, int testRunId);

        /// <summary>
        /// Updates test results in a test run.
        /// </summary>
        /// <param name="testCaseResults">List of test cases.</param>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testRunId">ID of the run to update.</param>
        /// <returns>List of test run results <see cref="TestCaseResult"/></returns>
        List<TestCaseResult> UpdateTestResults(TestCaseResult[] testCaseResults, string teamProjectName
            , int testRunId);

        /// <summary>
        /// Attach a test run attachment.
        /// </summary>
        /// <param name="testAttachmentRequestModel">The test attachment request model.</param>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testRunId">ID of the run to update.</param>
        /// <returns><see cref="TestAttachmentReference"/></returns>
        TestAttachmentReference CreateTestRunAttachment(TestAttachmentRequestModel testAttachmentRequestModel,
                                                        string teamProjectName, int testRunId);

        /// <summary>
        /// Attach a test result attachment.
        /// </summary>
        /// <param name="testAttachmentRequestModel">The test attachment request model.</param>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testRunId">ID of the run to update.</param>
        /// <param name="testResultId">ID of the test result that this attachment belongs to.</param>
        /// <returns><see cref="TestAttachmentReference"/></returns>
        TestAttachmentReference CreateTestResultAttachment(TestAttachmentRequestModel testAttachmentRequestModel,
                                                           string teamProjectName, int testRunId, int testResultId);

        /// <summary>
        /// Attach an attachment to a test iteration.
        /// </summary>
        /// <param name="testAttachmentRequestModel">The test attachment request model.</param>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testRunId">ID of the test run that contains the <paramref name="testResultId" /> to update.</param>
        /// <param name="testResultId">Test result ID.</param>
        /// <param name="iterationId">Test result iteration ID.</param>
        /// <returns><see cref="TestAttachmentReference"/></returns>
        TestAttachmentReference CreateTestIterationResultAttachment(TestAttachmentRequestModel testAttachmentRequestModel,
                                                                    string teamProjectName, int testRunId,
                                                                    int testResultId, int iterationId);

        /// <summary>
        /// Attach an attachment to a test sub result.
        /// </summary>
        /// <param name="testAttachmentRequestModel">The test attachment request model.</param>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testRunId">ID of the run to update.</param>
        /// <param name="testResultId">ID of the test result that contains sub result.</param>
        /// <param name="subResultId">ID of the test sub result.</param>
        /// <returns><see cref="TestAttachmentReference"/></returns>
        TestAttachmentReference CreateTestSubResultAttachment(TestAttachmentRequestModel testAttachmentRequestModel,
                                                              string teamProjectName, int testRunId,
                                                              int testResultId, int subResultId);


        #endregion
    }
}
