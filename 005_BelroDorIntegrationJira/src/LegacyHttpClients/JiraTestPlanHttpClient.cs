/*
 * Implements ITestPlanHttpClient with stateless members that each throw NotImplementedException.
 * They cover suite creation and update, plan, suite and configuration lookups, and clone-operation
 * queries. Since no plan or suite is ever returned, callers cannot get ids from here to pass to
 * the by-id methods.
 */
namespace BelroDor.Integration.Jira.LegacyHttpClients
{
    using System;
    using System.Collections.Generic;
    using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
    using BelroDor.AzureDevOps.TfsIntegration.Services;

    public class JiraTestPlanHttpClient : ITestPlanHttpClient
    {
        public TestSuite CreateTestSuite(TestSuiteCreateParams testSuite, string teamProjectName, int testPlanId) => throw new NotImplementedException();

        public TestSuite UpdateTestSuite(TestSuiteUpdateParams testSuite, string teamProjectName, int testPlanId, int suiteId) => throw new NotImplementedException();

        /// <summary>
        /// The optional filterActivePlans flag, null by default, is never examined because the call
        /// throws first.
        /// </summary>
        public List<TestPlan> GetTestPlans(string teamProjectName, bool? filterActivePlans = default(bool?)) => throw new NotImplementedException();

        public TestPlan GetPlanById(string teamProjectName, int planId) => throw new NotImplementedException();

        public List<TestSuite> GetTestSuitesForPlan(string teamProjectName, int planId) => throw new NotImplementedException();

        public TestSuite GetTestSuiteById(string teamProjectName, int planId, int suiteId) => throw new NotImplementedException();

        public TestConfiguration GetTestConfigurationById(string teamProjectName, int configurationId) => throw new NotImplementedException();

        public List<TestConfiguration> GetTestConfigurations(string teamProjectName) => throw new NotImplementedException();

        /// <summary>
        /// Clone lookups throw for any clone operation id, so no progress information is returned.
        /// </summary>
        public CloneTestPlanOperationInformation GetCloneInformation(string teamProjectName, int cloneOpId) => throw new NotImplementedException();

        public CloneTestCaseOperationInformation GetTestCaseCloneInformation(string teamProjectName, int cloneOpId) => throw new NotImplementedException();
    }
}
