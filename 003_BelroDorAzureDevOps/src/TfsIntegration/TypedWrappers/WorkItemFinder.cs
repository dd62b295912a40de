/*
 * Looks up and creates test cases and test suites within one team project. Test cases go through
 * the integration services. Suites are found by ID or by title, either in one given plan or by
 * trying each plan of the project in turn. Each lookup by ID is scoped to a plan and turns a
 * not-found error into null. The title search runs a WIQL query over suite work items and then
 * checks each hit against the plan. Found suites are wrapped as StaticTestSuite or
 * DynamicTestSuite according to their type.
 */
using System;
using System.Linq;

using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;

using BelroDor.AzureDevOps.Integration;
using BelroDor.AzureDevOps.Integration.TestCaseManagement;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration.Services;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

using TestObjectNotFoundException = Microsoft.TeamFoundation.TestManagement.WebApi.TestObjectNotFoundException;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class WorkItemFinder
    {
        private readonly BelroDorTracer _tracer;
        private readonly IIntegrationServices _integrationServices;
        private readonly IWorkItemTrackingHttpClient _workItemTrackingClient;
        private readonly ITestManagementHttpClient _testManagementHttpClient;
        private readonly string _teamProjectName;
        private readonly RelationTypes _relationTypes;
        private readonly ITestPlanHttpClient _testPlanHttpClient;
        private readonly WorkItemTypes _workItemTypes;

        public WorkItemFinder(ITfsServiceProvider tfsServiceProvider, SyncSettings settings, RelationTypes relationTypes, BelroDorTracer tracer)
            : this(tfsServiceProvider.GetWorkItemTrackingHttpClient(), settings.TeamProjectName,
                tfsServiceProvider.GetTestManagementHttpClient(), relationTypes, 
                tfsServiceProvider.GetTestPlanHttpClient(), settings.WorkItemTypes, tfsServiceProvider.IntegrationServices)
        {
            // The tracer is set only here, after the chained constructor has stored the clients
            // and settings.
            _tracer = tracer;
        }

        private WorkItemFinder(IWorkItemTrackingHttpClient workItemTrackingClient, string teamProjectName, ITestManagementHttpClient testManagementHttpClient, 
            RelationTypes relationTypes, ITestPlanHttpClient testPlanHttpClient, WorkItemTypes workItemTypes, IIntegrationServices integrationServices)
        {
            _workItemTrackingClient = workItemTrackingClient;
            _teamProjectName = teamProjectName;
            _testManagementHttpClient = testManagementHttpClient;
            _relationTypes = relationTypes;
            _testPlanHttpClient = testPlanHttpClient;
            _workItemTypes = workItemTypes;
            _integrationServices = integrationServices;
        }

        public TestCase GetTestCase(TestCaseIdentifier id)
        {
            try
            {
                // Service failures surface wrapped in AggregateException; only those with a
                // VssServiceException inside become a BelroDorException.
                return _integrationServices.GetTestCase(id, _relationTypes);                
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is VssServiceException))
            {
                // The message uses the first inner exception's text, whatever its type, and keeps
                // the whole aggregate as the inner exception.
                throw new BelroDorException($"Test case with id #{id} could not be retrieved. {ex.InnerExceptions.First().Message}", ex);
            }
        }

        public TestCase CreateTestCase()
        {
            // The test case gets a newly created identifier and the finder's team project before
            // the integration services set it up.
            var testCase = new TestCase(TestCaseIdentifier.CreateNew(), null, null, _relationTypes, null, null)
            {
                TeamProject = _teamProjectName
            };
            _integrationServices.SetupNewTestCase(testCase);
            return testCase;
        }

        public TestSuiteWrapper FindTestSuiteByName(string name, int? planId = null, bool loadTestCaseIds = true)
        {
            // With a plan ID, only that plan is searched. Otherwise, plans are tried in the order
            // GetTestPlans returns them; the first match wins, and null is returned if no plan has
            // one.
            if (planId != null)
                return FindTestSuiteByNameInPlan(name, planId.Value, loadTestCaseIds);

            foreach (var testPlan in _testPlanHttpClient.GetTestPlans(_teamProjectName))
            {
                TestSuiteWrapper testSuiteWrapper = FindTestSuiteByNameInPlan(name, testPlan.Id, loadTestCaseIds);
                if (testSuiteWrapper != null)
                    return testSuiteWrapper;
            }


            return null;
        }

        public TestSuiteWrapper FindTestSuiteById(int suiteId, int? planId = null, bool loadTestCaseIds = true)
        {
            if (planId != null)
                return FindTestSuiteByIdInPlan(suiteId, planId.Value, loadTestCaseIds);

            // Uses the same search order as the lookup by name: the suite ID is tried in each plan
            // until one returns it.
            foreach (var testPlan in _testPlanHttpClient.GetTestPlans(_teamProjectName))
            {
                TestSuiteWrapper testSuiteWrapper = FindTestSuiteByIdInPlan(suiteId, testPlan.Id, loadTestCaseIds);
                if (testSuiteWrapper != null)
                    return testSuiteWrapper;
            }

            return null;
        }

        private TestSuiteWrapper FindTestSuiteByIdInPlan(int suiteId, int planId, bool loadTestCaseIds)
        {
            // A not-found error counts as absence whether it is thrown directly or wrapped in an
            // AggregateException; any other error propagates.
            try
            {
                var testSuite = _testPlanHttpClient.GetTestSuiteById(_teamProjectName, planId, suiteId);
                return InitializeTestSuiteWrapper(testSuite, loadTestCaseIds);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is TestObjectNotFoundException))
            {
                return null;
            }
            catch (TestObjectNotFoundException)
            {
                return null;
            }
        }

        private TestSuiteWrapper FindTestSuiteByNameInPlan(string name, int planId, bool loadTestCaseIds)
        {
            // The query is not limited to a plan, so titles from the whole project can match; the
            // hits are filtered by plan below. Single quotes are doubled for WIQL string literals,
            // so QA's suite becomes 'QA''s suite'. A null suite type name becomes an empty string.
            var query = new Wiql
            {
                Query = "SELECT [System.Id], [System.Title], [System.WorkItemType] " +
                        "FROM WorkItems " +
                        "WHERE System.TeamProject = @project AND " +
                        $"[System.WorkItemType] = '{(_workItemTypes.TestSuite ?? "").Replace("'", "''")}' AND " +
                        $"[System.Title] = '{name.Replace("'", "''")}'"
            };
            var workItemReferences = _workItemTrackingClient.QueryByWiql(query, _teamProjectName).WorkItems.ToArray();

            if (workItemReferences.Length == 0)
                return null;

            // A single hit is looked up directly, and the result can still be null if that suite
            // belongs to another plan.
            if (workItemReferences.Length == 1)
                return FindTestSuiteByIdInPlan(workItemReferences[0].Id, planId, loadTestCaseIds);

            TestSuiteWrapper resultSuite = null;
            // Work item IDs are used as suite IDs here. Hits outside this plan come back null and
            // are skipped, and a second hit inside the plan throws.
            foreach (var wr in workItemReferences)
            {
                var testSuiteWrapper = FindTestSuiteByIdInPlan(wr.Id, planId, loadTestCaseIds);
                if (testSuiteWrapper != null)
                {
                    if (resultSuite == null)
                    {
                        resultSuite = testSuiteWrapper;
                        continue;
                    }

                    throw new BelroDorException($"There are multiple test suites with the specified title '{name}'."
                                                + " Try specifying the ID of the suite instead in #123 form.");
                }
            }

            return resultSuite;
        }

        private TestSuiteWrapper InitializeTestSuiteWrapper(TestSuite testSuite, bool loadTestCaseIds)
        {
            // Every suite type other than StaticTestSuite is wrapped as a DynamicTestSuite.
            if (testSuite.SuiteType == TestSuiteType.StaticTestSuite)
                return new StaticTestSuite(testSuite, _testManagementHttpClient, _testPlanHttpClient, loadTestCaseIds);

            return new DynamicTestSuite(testSuite, _testManagementHttpClient, _testPlanHttpClient, loadTestCaseIds);
        }

        public StaticTestSuite CreateStaticTestSuite(int testPlanId, int parentSuiteId)
        {
            // Returns an unsaved wrapper with an empty name; the suite is created on the server
            // under parentSuiteId when Save is called.
            return new StaticTestSuite(_testManagementHttpClient, _testPlanHttpClient)
            {
                TeamProjectName = _teamProjectName,
                TestPlanId = testPlanId,
                ParentSuiteId = parentSuiteId
            };
        }
    }
}
