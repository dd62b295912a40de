/*
 * Wraps a static test suite, whose test cases are listed explicitly, and keeps its test case ids
 * in a change tracker. Additions and removals edit only the tracked list. When the suite is saved,
 * the base save runs first, and then the tracked difference is sent as remove and add calls in
 * batches of up to 30 ids. Asking for this wrapper as a static suite returns itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.TestPlans.TypedWrappers
{
    public class StaticTestSuite : TestSuiteWrapper
    {
        /// <summary>
        /// Null until ids are loaded or the suite is new; AreTestCaseIdsLoaded reads this field.
        /// </summary>
        private CollectionTracker<int> _testCaseIds;

        public override IList<int> TestCaseIds => this._testCaseIds.Items;

        public override bool AreTestCaseIdsLoaded => this._testCaseIds != null;

        public override TestSuiteType SuiteType => TestSuiteType.StaticTestSuite;

        /// <summary>
        /// Maximum number of ids sent in one add or remove request.
        /// </summary>
        private const int BATCH_SIZE = 30;

        public StaticTestSuite(
            TestSuite testSuite,
            ITestManagementHttpClient testManagementHttpClient,
            ITestPlanHttpClient testPlanHttpClient,
            AdoTestSuiteManager adoTestSuiteManager,
            bool loadTestCaseIds) : base(testSuite, testManagementHttpClient, testPlanHttpClient, adoTestSuiteManager, loadTestCaseIds)
        {
        }

        public StaticTestSuite(
            ITestManagementHttpClient testManagementHttpClient,
            ITestPlanHttpClient testPlanHttpClient,
            AdoTestSuiteManager adoTestSuiteManager) : base(testManagementHttpClient, testPlanHttpClient, adoTestSuiteManager)
        {
        }

        public override bool IsStaticTestSuite => true;

        public override StaticTestSuite AssertStaticTestSuite()
        {
            return this;
        }

        protected override void Initialize(TestSuite updatedTestSuite, bool loadTestCaseIds = true)
        {
            base.Initialize(updatedTestSuite, loadTestCaseIds);

            // A new suite has no remote ids to fetch, so it gets a tracker built from null, which
            // lets ids be added before the first save.
            if (this.IsNew)
            {
                this._testCaseIds = new CollectionTracker<int>(null);
            }
        }

        public override void LoadTestCaseIds(IEnumerable<int> testCaseIds)
        {
            this._testCaseIds = new CollectionTracker<int>(testCaseIds);
        }

        public void AddTestCaseIds(IEnumerable<int> testCaseIds)
        {
            // Appends without checking for duplicates; the synchronizer filters those out before
            // calling.
            this._testCaseIds.Items.AddRange(testCaseIds);
        }

        protected override void SaveInternal(TestSuite updatedTestSuite, ITestManagementHttpClient testManagementHttpClient)
        {
            // The suite itself is saved before its membership changes are sent.
            base.SaveInternal(updatedTestSuite, testManagementHttpClient);
            // Skipped when ids were never loaded or when the tracker reports no difference.
            if (this._testCaseIds != null && this._testCaseIds.CalculateDiff(out var added, out var removed))
            {
                // Removals are sent before additions. Each call sends a comma-separated id list
                // addressed by project, plan and the saved suite's id.
                if (removed.Any())
                {
                    // Removes the items in batches.
                    this.Batch(removed, (items) =>
                        testManagementHttpClient.RemoveTestCasesFromSuiteUrl(
                            this.RemoteProjectName,
                            this.TestPlanId,
                            updatedTestSuite.Id,
                            string.Join(",", items)));
                }

                if (added.Any())
                {
                    // Adds the items in batches.
                    this.Batch(added, (items) =>
                        testManagementHttpClient.AddTestCasesToSuite(
                            this.RemoteProjectName, this.TestPlanId, updatedTestSuite.Id, string.Join(",", items)));
                }
            }
        }

        private void Batch(int[] items, Action<IEnumerable<int>> action)
        {
            // A list of 30 ids or fewer goes out in a single call.
            if (items.Length <= BATCH_SIZE)
            {
                action(items);
                return;
            }

            var idx = 0;
            // For example, 65 ids produce calls of 30, 30 and 5, with idx at 0, 30 and 60.
            while (idx < items.Length)
            {
                var take = Math.Min(BATCH_SIZE, items.Length - idx);
                action(items.Skip(idx).Take(take));
                idx += take;
            }
        }
    }
}
