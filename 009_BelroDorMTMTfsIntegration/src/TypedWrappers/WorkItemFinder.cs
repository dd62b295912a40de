/*
 * Entry point for loading or creating test case wrappers and for locating static test suites
 * within one team project. Suites can be found by ID or by title, either in a given plan or across
 * the project's plans in the order the service returns them. In that case the first hit wins. Name
 * lookups resolve the title to a single suite ID through WIQL, then fetch that suite from the plan
 * the same way ID lookups do.
 */
using System;
using System.Linq;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using BelroDor.MTM.Interfaces;

namespace BelroDor.MTM.TfsIntegration.TypedWrappers
{
    public class WorkItemFinder
    {
        private readonly WorkItemTrackingHttpClient workItemTrackingClient;
        private readonly TestManagementHttpClient testManagementHttpClient;
        private readonly string teamProjectName;
        private readonly RelationTypes relationTypes;

        public WorkItemFinder(WorkItemTrackingHttpClient workItemTrackingClient, string teamProjectName, TestManagementHttpClient testManagementHttpClient, RelationTypes relationTypes)
        {
            this.workItemTrackingClient = workItemTrackingClient;
            this.teamProjectName = teamProjectName;
            this.testManagementHttpClient = testManagementHttpClient;
            this.relationTypes = relationTypes;
        }

        public TestCase GetTestCase(int id) {
            try
            {
                // Expanding everything loads the relations too. TestCase needs them to parse its
                // relation baseline and to find relation indexes for removals.
                return new TestCase(
                    workItemTrackingClient.GetWorkItemAsync(
                        id,
                        expand: WorkItemExpand.All).Result, relationTypes);
            }
            catch (AggregateException aggregateException)
                when (aggregateException.InnerExceptions.Any(e => e is VssServiceException))
            {
                // This handles only failures that include a service exception. The message comes
                // from the first inner exception, and every other error propagates unchanged.
                throw new BelroDorException($"Test case with id #{id} could not be retrieved. {aggregateException.InnerExceptions.First().Message}", aggregateException);
            }
        }

        public TestCase CreateTestCase()
        {
            // The new wrapper gets this finder's project, which Save then uses as the creation
            // project.
            return new TestCase(relationTypes)
            {
                TeamProject = teamProjectName
            };
        }

        public StaticTestSuite FindTestSuiteByName(string name, int? planId = null) {
            if (planId != null)
            {
                return FindTestSuiteByNameInPlan(name, planId.Value);
            }

            // Without a plan, each plan in the project is searched in turn. Null is returned only
            // when no plan contains a match.
            var testPlans = testManagementHttpClient.GetPlansAsync(teamProjectName).Result;
            foreach (var testPlan in testPlans)
            {
                var testSuite = FindTestSuiteByNameInPlan(name, testPlan.Id);
                if (testSuite != null)
                {
                    return testSuite;
                }
            }

            return null;
        }

        public StaticTestSuite FindTestSuiteById(int suiteId, int? planId = null)
        {
            if (planId != null)
            {
                return FindTestSuiteByIdInPlan(suiteId, planId.Value);
            }

            var testPlans = testManagementHttpClient.GetPlansAsync(teamProjectName).Result;
            foreach (var testPlan in testPlans)
            {
                var testSuite = FindTestSuiteByIdInPlan(suiteId, testPlan.Id);
                if (testSuite != null)
                {
                    return testSuite;
                }
            }

            return null;
        }

        private StaticTestSuite FindTestSuiteByIdInPlan(int suiteId, int planId)
        {
            try
            {
                var testSuite = testManagementHttpClient.GetTestSuiteByIdAsync(teamProjectName, planId, suiteId).Result;
                return AssertStaticTestSuite(testSuite);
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

        private StaticTestSuite FindTestSuiteByNameInPlan(string name, int planId)
        {
            // The query matches titles across the whole project, not the plan. Single quotes are
            // removed from the name before it is embedded in the quoted literal.
            string query = $"SELECT ID, TITLE, [System.WorkItemType] FROM WorkItems WHERE System.TeamProject = @project AND [System.WorkItemType] = 'Test Suite' AND [System.Title] = '{name.Replace("'", "")}'";
            WorkItemReference[] workItemIs = workItemTrackingClient.QueryByWiqlAsync(new Wiql { Query = query }, teamProjectName).Result.WorkItems.ToArray();
            if (workItemIs.Length == 0)
            {
                return null;
            }
            // A title that matches more than one suite is rejected rather than guessed.
            if (workItemIs.Length > 1)
            {
                throw new BelroDorException(
                    $"There are multiple test suites with the specified title '{name}'. Try specifying the ID of the suite instead in #123 form.");
            }

            // The single matching ID is then looked up in this plan. That returns null when the
            // suite belongs to a different plan.
            return FindTestSuiteByIdInPlan(workItemIs[0].Id, planId);
        }

        private StaticTestSuite AssertStaticTestSuite(Microsoft.TeamFoundation.TestManagement.WebApi.TestSuite testSuite)
        {
            // The suite type is compared against the exact string "StaticTestSuite". Any other
            // type throws, even during a search across plans.
            if (!"StaticTestSuite".Equals(testSuite.SuiteType))
            {
                throw new BelroDorException("The test suite is not a static test suite");
            }

            return new StaticTestSuite(testSuite, testManagementHttpClient);
        }

        public StaticTestSuite CreateStaticTestSuite(int testPlanId, int parentSuiteId)
        {
            // Only the identifiers are filled in here; this method makes no server call.
            return new StaticTestSuite
            {
                TeamProjectName = this.teamProjectName,
                TestPlanId = testPlanId,
                ParentSuiteId = parentSuiteId,
            };
        }
    }
}
