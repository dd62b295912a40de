using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    /// <summary>
    /// TestPlanHttpClient interface
    /// </summary>
    public interface ITestPlanHttpClient
    {
        /// <summary>
        /// Add a child test suite.
        /// </summary>
        /// <param name="testSuite">The new test suite.</param>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testPlanId">Id of the test plan of the test suite to create.</param>
        /// <returns><see cref="TestSuite"/></returns>
        TestSuite CreateTestSuite(TestSuiteCreateParams testSuite, string teamProjectName, int testPlanId);

        /// <summary>
        /// Update information for the test suite.
        /// </summary>
        /// <param name="testSuite">The test suite.</param>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="testPlanId">ID of the test plan that contains the suite to update.</param>
        /// <param name="suiteId">ID of the test suite to update.</param>
        /// <returns><see cref="TestSuite"/></returns>
        TestSuite UpdateTestSuite(TestSuiteUpdateParams testSuite, string teamProjectName, int testPlanId, int suiteId);

        /// <summary>
        /// Gets the test plans.
        /// </summary>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="filterActivePlans">If true, returns only active plans.</param>
        /// <returns>List of <see cref="TestPlan"/></returns>
        List<TestPlan> GetTestPlans(string teamProjectName, bool? filterActivePlans = null);

        /// <summary>
        /// Gets a test plan by Id.
        /// </summary>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="planId">ID of the test plan to get.</param>
        /// <returns><see cref="TestPlan"/></returns>
        TestPlan GetPlanById(string teamProjectName, int planId);

        /// <summary>
        /// Gets the test suites for plan.
        /// </summary>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="planId">ID of the test plan that contains the suites.</param>
        /// <returns>List of <see cref="TestSuite"/></returns>
        List<TestSuite> GetTestSuitesForPlan(string teamProjectName, int planId);

        /// <summary>
        /// Gets the test suite.
        /// </summary>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="planId">ID of the test plan that contains the suites.</param>
        /// <param name="suiteId">ID of the suite to get.</param>
        /// <returns><see cref="TestSuite"/></returns>
        TestSuite GetTestSuiteById(string teamProjectName, int planId, int suiteId);

        /// <summary>
        /// Gets a test configuration.
        /// </summary>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="configurationId">ID of the test configuration to get.</param>
        /// <returns><see cref="TestConfiguration"/></returns>
        TestConfiguration GetTestConfigurationById(string teamProjectName, int configurationId);

        /// <summary>
        ///     Gets the test configurations.
        /// </summary>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <returns>List of <see cref="TestConfiguration"/></returns>
        List<TestConfiguration> GetTestConfigurations(string teamProjectName);

        /// <summary>
        /// Gets the status of a test plan clone operation by its operation id.
        /// </summary>
        CloneTestPlanOperationInformation GetCloneInformation(string teamProjectName, int cloneOpId);

        /// <summary>
        /// Gets the status of a test case clone operation by its operation id.
        /// </summary>
        CloneTestCaseOperationInformation GetTestCaseCloneInformation(string teamProjectName, int cloneOpId);
    }
}
