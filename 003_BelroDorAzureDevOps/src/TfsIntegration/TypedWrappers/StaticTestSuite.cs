/*
 * Wraps a static test suite, whose test cases are listed explicitly, and tracks edits to that ID
 * list. The base class loads the IDs through LoadTestCaseIds into a CollectionTracker, and callers
 * then edit the list. Save pushes the difference to the service in comma-joined batches of at most
 * 30, with removals sent before additions. The base class then re-initializes from the returned
 * suite, which reloads the IDs and resets the tracker's baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;

using BelroDor.AzureDevOps.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class StaticTestSuite : TestSuiteWrapper
    {
        private CollectionTracker<int> _testCaseIds;
        private const int BATCH_SIZE = 30;

        public override IList<int> TestCaseIds => _testCaseIds.Items;
        /// <summary>
        /// This is true once a tracker exists: new suites get one in Initialize, and existing
        /// suites get one only when their IDs were loaded.
        /// </summary>
        public override bool AreTestCaseIdsLoaded => _testCaseIds != null;
        public override TestSuiteType SuiteType => TestSuiteType.StaticTestSuite;
        public override bool IsStaticTestSuite => true;

        public StaticTestSuite(TestSuite testSuite, ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient,
            bool loadTestCaseIds) : base(testSuite, testManagementHttpClient, testPlanHttpClient, loadTestCaseIds)
        {
        }

        public StaticTestSuite(ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient) :
            base(testManagementHttpClient, testPlanHttpClient)
        {
        }

        public override StaticTestSuite AssertStaticTestSuite()
        {
            return this;
        }

        protected override void Initialize(TestSuite updatedTestSuite, bool loadTestCaseIds = true)
        {
            base.Initialize(updatedTestSuite, loadTestCaseIds);
            if (this.IsNew)
            {
                // A new suite has no server-side IDs to fetch, so the tracker is created from null
                // here so that TestCaseIds and AddTestCaseIds can be used before the first Save.
                _testCaseIds = new CollectionTracker<int>(null);
            }
        }

        public override void LoadTestCaseIds(IEnumerable<int> testCaseIds)
        {
            _testCaseIds = new CollectionTracker<int>(testCaseIds);
        }

        public void AddTestCaseIds(IEnumerable<int> testCaseIds)
        {
            // This needs a tracker to exist; the IDs are only recorded here and reach the server
            // on the next Save.
            _testCaseIds.Items.AddRange(testCaseIds);
        }

        protected override void SaveInternal(TestSuite updatedTestSuite, ITestManagementHttpClient testManagementHttpClient)
        {
            base.SaveInternal(updatedTestSuite, testManagementHttpClient);

            // This step is skipped when IDs were never loaded. The call uses updatedTestSuite.Id
            // because a new suite only gets its ID from Create.
            if (_testCaseIds != null && _testCaseIds.CalculateDiff(out var added, out var removed))
            {
                if (removed.Any())
                    Batch(removed, items => testManagementHttpClient.RemoveTestCasesFromSuiteUrl(TeamProjectName, TestPlanId, updatedTestSuite.Id,
                        String.Join(",", items)));

                if (added.Any())
                    Batch(added, items => testManagementHttpClient.AddTestCasesToSuite(TeamProjectName, TestPlanId, updatedTestSuite.Id,
                        String.Join(",", items)));
            }
        }

        /// <summary>
        /// Calls action once when there are at most 30 items, and otherwise in consecutive slices
        /// of 30. For 75 items, index goes 0, 30 and 60 with slice sizes 30, 30 and 15, then the
        /// loop stops at 75.
        /// </summary>
        private void Batch(int[] items, Action<IEnumerable<int>> action)
        {
            if (items.Length <= BATCH_SIZE)
            {
                action(items);
            }
            else
            {
                var index = 0;
                while (index < items.Length)
                {
                    var tail = Math.Min(BATCH_SIZE, items.Length - index);
                    action(items.Skip(index).Take(tail));
                    index += tail;
                }
            }
        }
    }
}
