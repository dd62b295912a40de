// Stand-in for Microsoft.TeamFoundation.TestManagement.WebApi.TestManagementHttpClient of the Azure
// DevOps client libraries (not served): test plans, test suites by id, creating and renaming suites,
// and the test cases of a suite, on the stand-in server's store (AdoStore.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelroDor.Stubs.AzureDevOps;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;

namespace Microsoft.TeamFoundation.TestManagement.WebApi
{
    /// <summary>
    /// Each method here completes synchronously against the store and returns an already finished
    /// task, unlike the real client, which awaits an HTTP request; errors still surface when the
    /// task is awaited.
    /// </summary>
    public class TestManagementHttpClient : VssHttpClientBase
    {
        public TestManagementHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        /// <summary>The plans of the project in id order, from skip on, at most top of them.</summary>
        public async Task<List<TestPlan>> GetPlansAsync(string project, string owner = null, int? skip = null, int? top = null, bool? includePlanDetails = null, bool? filterActivePlans = null)
        {
            // owner, includePlanDetails and filterActivePlans are ignored in this stub; the real
            // client passes them to the server, which then filters the plans by owner or to the
            // active ones.
            return AdoStore.Read(store => store.GetProject(project).TestPlans.OrderBy(p => p.Id).Skip(skip ?? 0).Take(top ?? int.MaxValue)
                .Select(p => new TestPlan
                {
                    Id = p.Id,
                    Name = p.Name,
                    RootSuite = new ShallowReference { Id = p.RootSuiteId.ToString(), Name = p.Name },
                    Project = new ShallowReference { Name = project },
                }).ToList());
        }

        public async Task<TestSuite> GetTestSuiteByIdAsync(string project, int planId, int suiteId)
        {
            return AdoStore.Read(store => ToTestSuite(project, GetSuite(store, project, planId, suiteId)));
        }

        /// <summary>Creates a suite under a static suite of the plan; returns the created suite.</summary>
        public async Task<List<TestSuite>> CreateTestSuiteAsync(SuiteCreateModel testSuite, string project, int planId, int parentSuiteId)
        {
            // The query string of the create model is not stored, so a query-based suite gets no
            // query here, unlike the real service.
            return AdoStore.Change(store =>
            {
                var parent = GetSuite(store, project, planId, parentSuiteId);
                if (parent.SuiteType != "StaticTestSuite")
                    throw new VssServiceException($"A suite can only be created under a static test suite; suite {parentSuiteId} is a {parent.SuiteType}.");
                if (string.IsNullOrWhiteSpace(testSuite.Name))
                    throw new VssServiceException("The name of the test suite cannot be empty.");
                var suite = new StoreSuite { Id = store.NextId(), Name = testSuite.Name, PlanId = planId, ParentId = parent.Id, SuiteType = testSuite.SuiteType ?? "StaticTestSuite" };
                store.GetProject(project).TestSuites.Add(suite);
                return new List<TestSuite> { ToTestSuite(project, suite) };
            });
        }

        public async Task<TestSuite> UpdateTestSuiteAsync(SuiteUpdateModel suiteUpdateModel, string project, int planId, int suiteId)
        {
            // The query string of the update model is ignored in this stub, unlike the real
            // service, where it changes the query of a query-based suite.
            return AdoStore.Change(store =>
            {
                var suite = GetSuite(store, project, planId, suiteId);
                if (suiteUpdateModel.Name != null)
                    suite.Name = suiteUpdateModel.Name;
                if (suiteUpdateModel.Parent != null)
                    suite.ParentId = GetSuite(store, project, planId, int.Parse(suiteUpdateModel.Parent.Id)).Id;
                return ToTestSuite(project, suite);
            });
        }

        public async Task<List<SuiteTestCase>> GetTestCasesAsync(string project, int planId, int suiteId)
        {
            return AdoStore.Read(store => GetSuite(store, project, planId, suiteId).TestCaseIds.Select(ToSuiteTestCase).ToList());
        }

        /// <summary>Adds the test cases (ids joined by commas) that are not yet in the suite; returns them.</summary>
        public async Task<List<SuiteTestCase>> AddTestCasesToSuiteAsync(string project, int planId, int suiteId, string testCaseIds)
        {
            return AdoStore.Change(store =>
            {
                var suite = GetSuite(store, project, planId, suiteId);
                var added = new List<int>();
                foreach (var id in ParseIds(testCaseIds))
                {
                    var workItem = store.FindWorkItem(id);
                    if (workItem == null || (string)workItem.Current.Fields["System.WorkItemType"] != "Test Case")
                        throw new VssServiceException($"The work item {id} does not exist or is not a test case.");
                    if (!suite.TestCaseIds.Contains(id))
                    {
                        suite.TestCaseIds.Add(id);
                        added.Add(id);
                    }
                }
                return added.Select(ToSuiteTestCase).ToList();
            });
        }

        public async Task RemoveTestCasesFromSuiteUrlAsync(string project, int planId, int suiteId, string testCaseIds)
        {
            AdoStore.Change(store =>
            {
                var suite = GetSuite(store, project, planId, suiteId);
                foreach (var id in ParseIds(testCaseIds))
                {
                    if (!suite.TestCaseIds.Remove(id))
                        throw new TestObjectNotFoundException($"The test case {id} is not in the test suite {suiteId}.");
                }
                return suite;
            });
        }

        private static IEnumerable<int> ParseIds(string ids) => ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => int.Parse(id.Trim()));

        private static StoreSuite GetSuite(StoreData store, string project, int planId, int suiteId)
        {
            var projectData = store.GetProject(project);
            if (projectData.TestPlans.All(p => p.Id != planId))
                throw new TestObjectNotFoundException($"The test plan {planId} does not exist.");
            return projectData.TestSuites.FirstOrDefault(s => s.Id == suiteId && s.PlanId == planId)
                   ?? throw new TestObjectNotFoundException($"The test suite {suiteId} does not exist in the test plan {planId}.");
        }

        private TestSuite ToTestSuite(string project, StoreSuite suite) => new TestSuite
        {
            Id = suite.Id,
            Name = suite.Name,
            SuiteType = suite.SuiteType,
            Project = new ShallowReference { Name = project },
            Plan = new ShallowReference { Id = suite.PlanId.ToString() },
            Parent = suite.ParentId == null ? null : new ShallowReference { Id = suite.ParentId.ToString() },
        };

        private SuiteTestCase ToSuiteTestCase(int id) => new SuiteTestCase
        {
            Workitem = new ShallowReference { Id = id.ToString(), Url = GetWorkItemUrl(id) }
        };
    }
}
