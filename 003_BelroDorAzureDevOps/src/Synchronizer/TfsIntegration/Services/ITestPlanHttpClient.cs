/*
 * Wrapper over test plan calls: creating and updating suites, and reading the plans, suites and
 * configurations of a team project. GetTestPlans takes an optional filterActivePlans flag that
 * defaults to null, leaving it unset.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    public interface ITestPlanHttpClient
    {
        TestSuite CreateTestSuite(TestSuiteCreateParams testSuite, string teamProjectName, int testPlanId);

        TestSuite UpdateTestSuite(TestSuiteUpdateParams testSuite, string teamProjectName, int testPlanId,
            int suiteId);

        List<TestPlan> GetTestPlans(string teamProjectName, bool? filterActivePlans = default(bool?));

        TestPlan GetPlanById(string teamProjectName, int planId);

        List<TestSuite> GetTestSuitesForPlan(string teamProjectName, int planId);

        /// <summary>
        /// A suite lookup needs both the plan id and the suite id.
        /// </summary>
        TestSuite GetTestSuiteById(string teamProjectName, int planId, int suiteId);

        TestConfiguration GetTestConfigurationById(string teamProjectName, int configurationId);

        List<TestConfiguration> GetTestConfigurations(string teamProjectName);
    }
}
