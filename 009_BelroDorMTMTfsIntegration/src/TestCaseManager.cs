/*
 * Builds the synchronizer objects a sync run works with: TestCaseSynchronizer for single test case
 * work items and StaticTestSuiteSynchronizer for suites. Both are created from the same shared
 * HTTP clients, settings and WorkItemFinder. Each suite synchronizer is given this manager back,
 * so its leftover test cases are opened through Open. Lookup by title returns null when nothing is
 * found, while lookup by id throws BelroDorException. New suites are created under the root suite
 * of the first test plan the server returns.
 */
using System;
using System.Linq;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Interfaces.TfsIntegration;
using BelroDor.MTM.TfsIntegration.TypedWrappers;

namespace BelroDor.MTM.TfsIntegration
{
    public class TestCaseManager : ITestCaseManager
    {
        private readonly WorkItemFinder workItemFinder;
        private readonly WorkItemTrackingHttpClient workItemTrackingHttpClient;
        private readonly TestManagementHttpClient testManagementHttpClient;
        private readonly RelationTypes relationTypes;
        private readonly SyncSettings syncSettings;

        public TestCaseManager(WorkItemTrackingHttpClient workItemTrackingHttpClient, SyncSettings syncSettings, WorkItemFinder workItemFinder, TestManagementHttpClient testManagementHttpClient, RelationTypes relationTypes)
        {
            this.workItemTrackingHttpClient = workItemTrackingHttpClient;
            this.syncSettings = syncSettings;
            this.workItemFinder = workItemFinder;
            this.testManagementHttpClient = testManagementHttpClient;
            this.relationTypes = relationTypes;
        }

        public ITestCaseSynchronizer Open(int testCaseId)
        {
            // The boolean is the only difference from Create: false here for a loaded work item,
            // true there for a freshly created one.
            return new TestCaseSynchronizer(workItemFinder.GetTestCase(testCaseId), false, syncSettings.TagSynchronization, workItemTrackingHttpClient, relationTypes);
        }

        public ITestCaseSynchronizer Create()
        {
            return new TestCaseSynchronizer(workItemFinder.CreateTestCase(), true, syncSettings.TagSynchronization, workItemTrackingHttpClient, relationTypes);
        }

        public IStaticTestSuiteSynchronizer FindStaticTestSuite(string testSuiteTitle)
        {
            var testSuite = workItemFinder.FindTestSuiteByName(testSuiteTitle);
            // Not found is reported as null, and the caller decides what to do, for example
            // whether to create a suite instead.
            if (testSuite == null)
                return null;

            return new StaticTestSuiteSynchronizer(testSuite, syncSettings.TestSuiteRemainingTestCasesSinchronization, testManagementHttpClient, this, syncSettings);
        }

        public IStaticTestSuiteSynchronizer OpenStaticTestSuite(int id)
        {
            var testSuite = workItemFinder.FindTestSuiteById(id);
            // Unlike FindStaticTestSuite, a missing suite here is an error instead of a null
            // result.
            if (testSuite == null)
                throw new BelroDorException(string.Format("Test suite with id #{0} not found.", id));

            return new StaticTestSuiteSynchronizer(testSuite, syncSettings.TestSuiteRemainingTestCasesSinchronization, testManagementHttpClient, this, syncSettings); 
        }

        public IStaticTestSuiteSynchronizer CreateStaticTestSuite(string testSuiteTitle)
        {
            var targetPlan = GetTargetTestPlan();

            // RootSuite.Id is a string in this model, and int.Parse throws FormatException if it
            // is not a plain integer.
            var testSuite = workItemFinder.CreateStaticTestSuite(targetPlan.Id, int.Parse(targetPlan.RootSuite.Id));
            // A null title falls back to a name built from the current local time.
            testSuite.Name = testSuiteTitle ?? string.Format("BelroDor Suite {0}", DateTime.Now);

            return new StaticTestSuiteSynchronizer(testSuite, syncSettings.TestSuiteRemainingTestCasesSinchronization, testManagementHttpClient, this, syncSettings);
        }

        public TestPlan GetTargetTestPlan()
        {
            // Blocks on .Result, so server errors surface wrapped in an AggregateException. The
            // first plan returned is taken as the target, so the server's ordering decides which
            // plan is used when several exist.
            var testPlan = testManagementHttpClient.GetPlansAsync(syncSettings.TeamProjectName, null, null, 1, null, true).Result.FirstOrDefault();

            if (testPlan == null)
                throw new BelroDorException("Unable to find a test plan. Try specifying the ID of the test plan.");

            return testPlan;
        }
    }
}
