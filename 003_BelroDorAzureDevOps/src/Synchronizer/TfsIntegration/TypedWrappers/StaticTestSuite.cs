/*
 * Wraps a static test suite and keeps its test case ids in a CollectionTracker so that a save
 * sends only the differences. Callers change the list through AddTestCase, AddTestCaseIds or
 * TestCaseIds. SaveInternal first saves the suite through the base class, then removes and adds
 * test cases in batches through the test management client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public class StaticTestSuite : TestSuiteWrapper
    {
        /// <summary>
        /// Null means the ids were never loaded; AreTestCaseIdsLoaded is then false and
        /// SaveInternal sends no membership changes.
        /// </summary>
        private CollectionTracker<int> _testCaseIds;
        /// <summary>
        /// Largest number of ids joined into a single add or remove request.
        /// </summary>
        private const int BATCH_SIZE = 30;

        public override IList<int> TestCaseIds
        {
            get
            {
                return _testCaseIds.Items;
            }
        }

        public override bool AreTestCaseIdsLoaded
        {
            get
            {
                return _testCaseIds != null;
            }
        }

        public override TestSuiteType SuiteType
        {
            get
            {
                return TestSuiteType.StaticTestSuite;
            }
        }

        public override bool IsStaticTestSuite
        {
            get
            {
                return true;
            }
        }

        public StaticTestSuite(TestSuite testSuite, ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient, bool loadTestCaseIds)
            : base(testSuite, testManagementHttpClient, testPlanHttpClient, loadTestCaseIds)
        {
        }

        public StaticTestSuite(ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient)
            : base(testManagementHttpClient, testPlanHttpClient)
        {
        }

        public override StaticTestSuite AssertStaticTestSuite()
        {
            return this;
        }

        protected override void Initialize(TestSuite updatedTestSuite, bool loadTestCaseIds = true)
        {
            base.Initialize(updatedTestSuite, loadTestCaseIds);
            // A new suite gets a tracker at once, built from null rather than from loaded ids. An
            // existing suite gets one only through LoadTestCaseIds.
            if (IsNew)
            {
                _testCaseIds = new CollectionTracker<int>(null);
            }
        }

        public override void LoadTestCaseIds(IEnumerable<int> testCaseIds)
        {
            // Replaces any earlier tracker, including the one Initialize created.
            _testCaseIds = new CollectionTracker<int>(testCaseIds);
        }

        public void AddTestCase(TestCase testCase)
        {
            // The test case must already have an id; Id.Value throws InvalidOperationException for
            // one without.
            _testCaseIds.Items.Add(testCase.Id.Value);
        }

        public void AddTestCaseIds(IEnumerable<int> testCaseIds)
        {
            _testCaseIds.Items.AddRange(testCaseIds);
        }

        protected override void SaveInternal(TestSuite updatedTestSuite, ITestManagementHttpClient testManagementHttpClient)
        {
            // The base save runs first, and the membership calls below address the suite through
            // updatedTestSuite.Id.
            base.SaveInternal(updatedTestSuite, testManagementHttpClient);
            int[] itemsToAdd, itemsToRemove;
            // Requests are sent only when ids were loaded and CalculateDiff reports a change;
            // removals go out before additions.
            if (_testCaseIds != null && _testCaseIds.CalculateDiff(out itemsToAdd, out itemsToRemove))
            {
                if (itemsToRemove.Any())
                {
                    Batch(itemsToRemove, items =>
                    {
                        // Each batch is sent as one comma-separated id string, for example 4,7,9.
                        testManagementHttpClient.RemoveTestCasesFromSuiteUrl(TeamProjectName, TestPlanId, updatedTestSuite.Id, string.Join(",", items));
                    });
                }
                if (itemsToAdd.Any())
                {
                    Batch(itemsToAdd, items =>
                    {
                        testManagementHttpClient.AddTestCasesToSuite(TeamProjectName, TestPlanId, updatedTestSuite.Id, string.Join(",", items));
                    });
                }
            }
        }

        /// <summary>
        /// For 30 or fewer items, the action runs once with the array itself. Otherwise the array
        /// is sliced, so 65 ids give batches of 30, 30 and 5.
        /// </summary>
        private void Batch(int[] items, Action<IEnumerable<int>> action)
        {
            if (items.Length <= BATCH_SIZE)
            {
                action(items);
            }
            else
            {
                int start = 0;
                while (start < items.Length)
                {
                    // The last batch takes only what remains, so no slice runs past the end.
                    var currentBatchSize = Math.Min(BATCH_SIZE, items.Length - start);
                    action(items.Skip(start).Take(currentBatchSize));
                    start += currentBatchSize;
                }
            }
        }
    }
}
