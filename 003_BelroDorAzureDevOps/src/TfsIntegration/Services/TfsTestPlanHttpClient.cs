/*
 * Wraps the test plan REST client in blocking calls for suites, plans, configurations and clone
 * status. Listing suites or configurations walks every page. A private method fetches one page for
 * a continuation token, and PagedListHelper.GetAllPagedItems receives that method as a function
 * from token to page.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public class TfsTestPlanHttpClient : ITestPlanHttpClient
    {
        protected readonly TestPlanHttpClient _testPlanHttpClient;

        /// <summary>
        /// Gets the typed client from the connection and stores it through the other constructor.
        /// </summary>
        public TfsTestPlanHttpClient(VssConnection vssConnection) : this(vssConnection.GetClient<TestPlanHttpClient>())
        {
        }

        /// <summary>
        /// Exposes the wrapped client for calls this wrapper does not cover.
        /// </summary>
        public TestPlanHttpClient AsNative()
        {
            return _testPlanHttpClient;
        }

        public TfsTestPlanHttpClient(TestPlanHttpClient testPlanHttpClient)
        {
            _testPlanHttpClient = testPlanHttpClient;
        }

        public TestSuite CreateTestSuite(TestSuiteCreateParams testSuite, string teamProjectName, int testPlanId)
        {
            return _testPlanHttpClient.CreateTestSuiteAsync(testSuite, teamProjectName, testPlanId).Result;
        }

        public TestSuite UpdateTestSuite(TestSuiteUpdateParams testSuite, string teamProjectName, int testPlanId,
            int suiteId)
        {
            return _testPlanHttpClient.UpdateTestSuiteAsync(testSuite, teamProjectName, testPlanId, suiteId).Result;
        }

        public List<TestPlan> GetTestPlans(string teamProjectName, bool? filterActivePlans = null)
        {
            // A null filter is passed through unchanged, leaving the choice of plans to the
            // server's default.
            return _testPlanHttpClient.GetTestPlansAsync(teamProjectName, filterActivePlans: filterActivePlans).Result;
        }

        public TestPlan GetPlanById(string teamProjectName, int planId)
        {
            return _testPlanHttpClient.GetTestPlanByIdAsync(teamProjectName, planId).Result;
        }

        /// <summary>
        /// Having no access modifier, this is private; SuiteExpand.None asks for suites without
        /// expanded extra data.
        /// </summary>
        PagedList<TestSuite> GetTestSuitesForPlanPaged(string teamProjectName, int planId, string continuationToken)
        {
            return _testPlanHttpClient
                .GetTestSuitesForPlanAsync(teamProjectName, planId, expand: SuiteExpand.None,
                    continuationToken: continuationToken).Result;
        }

        public List<TestSuite> GetTestSuitesForPlan(string teamProjectName, int planId)
        {
            // Each call of the lambda returns one page for the token it is given.
            return PagedListHelper.GetAllPagedItems(continuationToken =>
                GetTestSuitesForPlanPaged(teamProjectName, planId, continuationToken));
        }

        public TestSuite GetTestSuiteById(string teamProjectName, int planId, int suiteId)
        {
            return _testPlanHttpClient.GetTestSuiteByIdAsync(teamProjectName, planId, suiteId).Result;
        }

        public TestConfiguration GetTestConfigurationById(string teamProjectName, int configurationId)
        {
            return _testPlanHttpClient.GetTestConfigurationByIdAsync(teamProjectName, configurationId).Result;
        }

        /// <summary>
        /// Follows the same one-page pattern as the suite listing.
        /// </summary>
        PagedList<TestConfiguration> GetTestConfigurationsPaged(string teamProjectName, string continuationToken)
        {
            return _testPlanHttpClient
                .GetTestConfigurationsAsync(teamProjectName, continuationToken: continuationToken).Result;
        }

        public List<TestConfiguration> GetTestConfigurations(string teamProjectName)
        {
            return PagedListHelper.GetAllPagedItems(continuationToken =>
                GetTestConfigurationsPaged(teamProjectName, continuationToken));
        }

        /// <summary>
        /// Clone lookups take the id of an earlier clone operation, one for a whole plan and the
        /// next for test cases.
        /// </summary>
        public CloneTestPlanOperationInformation GetCloneInformation(string teamProjectName, int cloneOpId)
        {
            return _testPlanHttpClient.GetCloneInformationAsync(teamProjectName, cloneOpId).Result;
        }

        public CloneTestCaseOperationInformation GetTestCaseCloneInformation(string teamProjectName, int cloneOpId)
        {
            return _testPlanHttpClient.GetTestCaseCloneInformationAsync(teamProjectName, cloneOpId).Result;
        }
    }
}
