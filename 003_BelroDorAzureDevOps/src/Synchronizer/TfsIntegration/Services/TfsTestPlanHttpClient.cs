/*
 * Implements ITestPlanHttpClient directly over the SDK TestPlanHttpClient, so every interface
 * method is supported and returns the SDK model objects unchanged. Each call blocks on its async
 * request with .Result, which wraps server failures in AggregateException. AsNative exposes the
 * wrapped client for operations the interface lacks.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    /// <summary>
    /// A specialized version of the TestPlanHttpClient that can be abstracted with mocked entities for testing.
    /// </summary>
    public class TfsTestPlanHttpClient : ITestPlanHttpClient
    {
        protected readonly TestPlanHttpClient _testPlanHttpClient;


        public TfsTestPlanHttpClient(VssConnection vssConnection)
            : this (vssConnection.GetClient<TestPlanHttpClient>())
        {
        }

        public TestPlanHttpClient AsNative()
        {
            return _testPlanHttpClient;
        }

        public TfsTestPlanHttpClient(TestPlanHttpClient testPlanHttpClient)
        {
            _testPlanHttpClient = testPlanHttpClient;
        }


        /// <summary>
        /// The create params go to the server as they are, including ParentSuite and RequirementId;
        /// the Tfs2017 client has to translate these itself.
        /// </summary>
        public TestSuite CreateTestSuite(TestSuiteCreateParams testSuite, string teamProjectName, int testPlanId)
        {
            return _testPlanHttpClient.CreateTestSuiteAsync(testSuite, teamProjectName, testPlanId).Result;
        }

        public TestSuite UpdateTestSuite(TestSuiteUpdateParams testSuite, string teamProjectName, int testPlanId, int suiteId)
        {
            return _testPlanHttpClient.UpdateTestSuiteAsync(testSuite, teamProjectName, testPlanId, suiteId).Result;
        }


        public List<TestPlan> GetTestPlans(string teamProjectName, bool? filterActivePlans = null)
        {
            // A null filterActivePlans leaves the filter unset, so the SDK default applies.
            return _testPlanHttpClient.GetTestPlansAsync(teamProjectName, filterActivePlans: filterActivePlans).Result;
        }

        public TestPlan GetPlanById(string teamProjectName, int planId)
        {
            return _testPlanHttpClient.GetTestPlanByIdAsync(teamProjectName, planId).Result;
        }

        public List<TestSuite> GetTestSuitesForPlan(string teamProjectName, int planId)
        {
            // SuiteExpand.Children asks the server to include each suite's child suites in the
            // returned list.
            return _testPlanHttpClient.GetTestSuitesForPlanAsync(teamProjectName, planId, SuiteExpand.Children).Result;
        }

        public TestSuite GetTestSuiteById(string teamProjectName, int planId, int suiteId)
        {
            return _testPlanHttpClient.GetTestSuiteByIdAsync(teamProjectName, planId, suiteId).Result;
        }

        public TestConfiguration GetTestConfigurationById(string teamProjectName, int configurationId)
        {
            return _testPlanHttpClient.GetTestConfigurationByIdAsync(teamProjectName, configurationId).Result;
        }
        public List<TestConfiguration> GetTestConfigurations(string teamProjectName)
        {
            return _testPlanHttpClient.GetTestConfigurationsAsync(teamProjectName).Result;
        }
    }
}
