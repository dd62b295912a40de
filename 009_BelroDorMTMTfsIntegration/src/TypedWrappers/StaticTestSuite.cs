/*
 * Wraps one static test suite so its title and its list of test case ids can be edited locally and
 * written back in one Save. A suite with no server object is new, and Save creates it under the
 * parent suite. Otherwise Save updates the title if it changed. Save then removes and adds test
 * cases to match the local id list. Afterwards Initialize reloads the suite's test cases from the
 * server and resets both trackers, so the saved state becomes the baseline for the next round of
 * edits.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.MTM.Interfaces;

namespace BelroDor.MTM.TfsIntegration.TypedWrappers
{
    public class StaticTestSuite
    {
        #region Fields

        /// <summary>
        /// Null for a suite not yet saved, and IsNew and Id derive from it.
        /// </summary>
        private TestSuite testSuite;
        private FieldTracker fieldTracker;
        private CollectionTracker<int> testCaseIds;

        /// <summary>
        /// The largest number of test case ids sent in one add or remove request.
        /// </summary>
        private const int BATCH_SIZE = 30;

        #endregion

        #region Properties

        public bool IsNew { get { return testSuite == null; } }
        public int? Id { get { return IsNew ? null : (int?)testSuite.Id; } }

        public string Name
        {
            get { return this.fieldTracker.GetOrDefault<string>("System.Title"); }
            set { this.fieldTracker.Set("System.Title", value); }
        }

        /// <summary>
        /// Returns the tracker's live list, so callers edit it in place. Save compares it against
        /// the ids loaded at the last Initialize.
        /// </summary>
        public List<int> TestCaseIds { get { return testCaseIds.Items; } }

        public string TeamProjectName { get; set; }

        public int TestPlanId { get; set; }

        public int? ParentSuiteId { get; set; }

        #endregion

        #region Constructor

        public StaticTestSuite()
        {
            Initialize(null, null);
        }

        public StaticTestSuite(TestSuite testSuite, TestManagementHttpClient testManagementHttpClient)
        {
            Initialize(testSuite, testManagementHttpClient);
        }

        #endregion

        #region Save

        public void Save(TestManagementHttpClient testManagementHttpClient)
        {
            // Create requires ParentSuiteId. Update sends a request only if the title changed, and
            // otherwise keeps the current suite.
            var updatedTestSuite = IsNew ? this.Create(testManagementHttpClient) : this.Update(testManagementHttpClient);

            int[] addedTestCaseIds, removedTestCaseIds;
            if (this.testCaseIds.CalculateDiff(out addedTestCaseIds, out removedTestCaseIds))
            {
                // Removals go before additions, and the ids are joined with commas into each
                // request.
                if (removedTestCaseIds.Any())
                    Batch(removedTestCaseIds,
                        items => testManagementHttpClient.RemoveTestCasesFromSuiteUrlAsync(TeamProjectName, TestPlanId, updatedTestSuite.Id, string.Join(",", items)).Wait());
                if (addedTestCaseIds.Any())
                    Batch(addedTestCaseIds,
                        items => testManagementHttpClient.AddTestCasesToSuiteAsync(TeamProjectName, TestPlanId, updatedTestSuite.Id, string.Join(",", items)).Wait());
            }

            // Rebuilds the trackers from the server so the state just saved is no longer reported
            // as a change.
            Initialize(updatedTestSuite, testManagementHttpClient);
        }

        private void Batch(int[] items, System.Action<IEnumerable<int>> action)
        {
            if (items.Length <= BATCH_SIZE)
            {
                action(items);
            }
            else
            {
                // Example: 70 ids run as three calls of 30, 30 and 10.
                int p = 0;
                while (p < items.Length)
                {
                    int count = System.Math.Min(BATCH_SIZE, (items.Length - p));
                    action(items.Skip(p).Take(count));

                    p += count;
                }
            }
        }

        #endregion

        private void Initialize(TestSuite updatedTestSuite, TestManagementHttpClient testManagementHttpClient)
        {
            this.testSuite = updatedTestSuite;
            if (IsNew)
            {
                // A new suite starts with an empty title in the loaded snapshot, so setting Name
                // later counts as Update rather than Add.
                this.fieldTracker = new FieldTracker(new Dictionary<string, object>
                {
                    {"System.Title", ""}
                });
                this.testCaseIds = new CollectionTracker<int>();
            }
            else
            {
                this.TeamProjectName = this.testSuite.Project.Name;
                // Plan and parent ids arrive as strings and are parsed to int. A suite with no
                // parent gets a null ParentSuiteId.
                this.TestPlanId = int.Parse(this.testSuite.Plan.Id);
                this.ParentSuiteId = this.testSuite.Parent != null ? int.Parse(this.testSuite.Parent.Id) : (int?) null;
                // Blocking request for the suite's current test cases. Their work item ids form
                // the baseline for the id tracker.
                var testCasesInSuite = testManagementHttpClient.GetTestCasesAsync(TeamProjectName, TestPlanId, testSuite.Id).Result;

                this.fieldTracker = new FieldTracker(new Dictionary<string, object>
                {
                    {"System.Title", this.testSuite.Name}
                });

                this.testCaseIds = new CollectionTracker<int>(testCasesInSuite.Select(tc => int.Parse(tc.Workitem.Id)));
            }
        }

        private TestSuite Update(TestManagementHttpClient testManagementHttpClient)
        {
            if (fieldTracker.GetUpdateMode("System.Title") != UpdateMode.None)
            {
                var testSuiteUpdate = new SuiteUpdateModel(Name, null, "");
                var updatedTestSuite = testManagementHttpClient.UpdateTestSuiteAsync(testSuiteUpdate, TeamProjectName, TestPlanId, Id.Value).Result;
                return updatedTestSuite;
            }

            return testSuite;
        }

        private TestSuite Create(TestManagementHttpClient testManagementHttpClient)
        {
            // Stops before any request is made, because a new suite cannot be created without a
            // parent.
            if (ParentSuiteId == null)
                throw new BelroDorException("Parent suite id must be specified for new test suites");

            var createModel = new SuiteCreateModel("StaticTestSuite", Name, "");
            var createdTestSuite = testManagementHttpClient.CreateTestSuiteAsync(createModel, TeamProjectName, TestPlanId, ParentSuiteId.Value).Result.FirstOrDefault();
            return createdTestSuite;
        }

        public void AddTestCase(TestCase testCase)
        {
            // Only queues the id locally, and nothing reaches the server until Save. Id.Value
            // throws InvalidOperationException when the test case has no id.
            TestCaseIds.Add(testCase.Id.Value);
        }
    }
}
