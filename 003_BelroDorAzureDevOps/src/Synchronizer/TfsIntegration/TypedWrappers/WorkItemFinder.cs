/*
 * Looks up and creates test cases and test suites in the configured team project, wrapping SDK
 * objects in TestCase and TestSuiteWrapper types. Suites can be found by id or by title, either in
 * one plan or by trying each plan of the project in turn. A title is first resolved to a work item
 * id with a WIQL query and then looked up like an id. A suite that is not found yields null, while
 * service errors on test cases and ambiguous titles raise BelroDorException.
 */
using System;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;
using BelroDor.AzureDevOps.Synchronizer.Utils;
using TestObjectNotFoundException = Microsoft.TeamFoundation.TestManagement.WebApi.TestObjectNotFoundException;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public class WorkItemFinder
    {
        private readonly IWorkItemTrackingHttpClient _workItemTrackingClient;
        private readonly ITestManagementHttpClient _testManagementHttpClient;
        private readonly string _teamProjectName;
        private readonly RelationTypes _relationTypes;
        private readonly ITestPlanHttpClient _testPlanHttpClient;

        /// <summary>
        /// Takes the three clients from the service provider and the project name from the
        /// settings, then delegates to the private constructor.
        /// </summary>
        public WorkItemFinder(ITfsServiceProvider tfsServiceProvider, SyncSettings settings, RelationTypes relationTypes)
            : this(tfsServiceProvider.GetWorkItemTrackingHttpClient(), settings.TeamProjectName, tfsServiceProvider.GetTestManagementHttpClient(), relationTypes, tfsServiceProvider.GetTestPlanHttpClient())
        {
        }

        private WorkItemFinder(IWorkItemTrackingHttpClient workItemTrackingClient, string teamProjectName, ITestManagementHttpClient testManagementHttpClient, RelationTypes relationTypes, ITestPlanHttpClient testPlanHttpClient)
        {
            _workItemTrackingClient = workItemTrackingClient;
            _teamProjectName = teamProjectName;
            _testManagementHttpClient = testManagementHttpClient;
            _relationTypes = relationTypes;
            _testPlanHttpClient = testPlanHttpClient;
        }

        public TestCase GetTestCase(int id)
        {
            try
            {
                // Requests the work item with every expansion, relations included, and passes it
                // with the relation types to the TestCase wrapper.
                var workItem = _workItemTrackingClient.GetWorkItem(id, WorkItemExpand.All);
                return new TestCase(workItem, _relationTypes);
            }
            catch (AggregateException aex) when (aex.InnerExceptions.Any(e => e is VssServiceException))
            {
                // Only an AggregateException holding a VssServiceException is translated, and the
                // message uses the first inner exception, which need not be that one. Other
                // failures propagate unchanged.
                throw new BelroDorException(string.Format("Test case with id #{0} could not be retrieved. {1}", id, aex.InnerExceptions.First().Message), aex);
            }
        }

        public TestCase CreateTestCase()
        {
            // Returns a test case that is not yet on the server, bound to the configured project;
            // nothing is sent here.
            return new TestCase(_relationTypes)
            {
                TeamProject = _teamProjectName
            };
        }

        public TestSuiteWrapper FindTestSuiteByName(string name, int? planId = null, bool loadTestCaseIds = true)
        {
            // With a plan id, only that plan is searched. Without one, plans are tried in the
            // order GetTestPlans returns them, and the first match wins.
            if (planId != null)
            {
                return FindTestSuiteByNameInPlan(name, planId.Value, loadTestCaseIds);
            }
            else
            {
                // The title query is not limited to a plan, so it runs again for every plan until
                // the resulting id is found in one of them.
                foreach (var testPlan in _testPlanHttpClient.GetTestPlans(_teamProjectName))
                {
                    var suite = FindTestSuiteByNameInPlan(name, testPlan.Id, loadTestCaseIds);
                    if (suite != null)
                        return suite;
                }
            }
            return null;
        }



        public TestSuiteWrapper FindTestSuiteById(int suiteId, int? planId = null, bool loadTestCaseIds = true)
        {
            if (planId != null)
            {
                return FindTestSuiteByIdInPlan(suiteId, planId.Value, loadTestCaseIds);
            }
            else
            {
                foreach (var testPlan in _testPlanHttpClient.GetTestPlans(_teamProjectName))
                {
                    var suite = FindTestSuiteByIdInPlan(suiteId, testPlan.Id, loadTestCaseIds);
                    if (suite != null)
                        return suite;
                }
            }

            return null;
        }

        private TestSuiteWrapper FindTestSuiteByIdInPlan(int suiteId, int planId, bool loadTestCaseIds)
        {
            // A missing suite gives null, whether the exception arrives wrapped in an
            // AggregateException or directly; other errors propagate.
            try
            {
                var testSuite = _testPlanHttpClient.GetTestSuiteById(_teamProjectName, planId, suiteId);
                return InitializeTestSuiteWrapper(testSuite, loadTestCaseIds);
            }
            catch (AggregateException aex) when (aex.InnerExceptions.Any(e => e is TestObjectNotFoundException))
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
            // Searches Test Suite work items by exact title across the whole project. Single
            // quotes are removed from name before it goes into the string literal, so Team's tests
            // is queried as Teams tests.
            var workItemsResult = _workItemTrackingClient.QueryByWiql(
                new Wiql
                {
                    Query = "SELECT ID, TITLE, [System.WorkItemType] FROM WorkItems WHERE System.TeamProject = @project AND [System.WorkItemType] = 'Test Suite' AND [System.Title] = '" + name.Replace("'", "") + "'"
                }, _teamProjectName);

            var workItems = workItemsResult.WorkItems.ToArray();
            // No matching title gives null, so the caller moves on to the next plan or returns
            // null.
            if (workItems.Length == 0)
                return null;
            // More than one match is an error even when the matches lie in different plans,
            // because the query does not filter by plan.
            if (workItems.Length > 1)
                throw new BelroDorException("There are multiple test suites with the specified title '" + name + "'. Try specifying the ID of the suite instead in #123 form.");

            // The work item id of the matched suite serves as the suite id for the plan lookup.
            return FindTestSuiteByIdInPlan(workItems[0].Id, planId, loadTestCaseIds);
        }

        private TestSuiteWrapper InitializeTestSuiteWrapper(TestSuite testSuite, bool loadTestCaseIds)
        {
            // Only static suites get the StaticTestSuite wrapper; every other type,
            // requirement-based included, becomes a DynamicTestSuite.
            if (((TestSuiteCreateParams)testSuite).SuiteType == TestSuiteType.StaticTestSuite)
            {
                return new StaticTestSuite(testSuite, _testManagementHttpClient, _testPlanHttpClient, loadTestCaseIds);
            }
            else
            {
                return new DynamicTestSuite(testSuite, _testManagementHttpClient, _testPlanHttpClient, loadTestCaseIds);
            }
        }

        /// <summary>
        /// Builds a static suite under the given parent in the given plan; nothing is sent to the
        /// server here.
        /// </summary>
        public StaticTestSuite CreateStaticTestSuite(int testPlanId, int parentSuiteId)
        {
            return new StaticTestSuite(_testManagementHttpClient, _testPlanHttpClient)
            {
                TeamProjectName = _teamProjectName,
                TestPlanId = testPlanId,
                ParentSuiteId = parentSuiteId
            };
        }
    }
}
