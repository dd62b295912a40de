/*
 * Tracks which test cases belong to one static test suite during a sync and writes the changes
 * back on Save. On load, every id already in the suite goes into remainingTestCases. AddTestCase
 * and DoNotRemoveTestCase claim ids from that list into testCasesKept, and new ids are queued in
 * testCasesToAdd. Save appends the queued cases and hands the still unclaimed ids to the
 * configured remaining-test-cases strategy. It then persists the suite through the HTTP client and
 * resets tracking to the saved membership, so cases must be registered before Save or they count
 * as remaining.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Interfaces.TfsIntegration;
using BelroDor.MTM.TfsIntegration.TypedWrappers;

namespace BelroDor.MTM.TfsIntegration
{
    public class StaticTestSuiteSynchronizer : IStaticTestSuiteSynchronizer
    {
        /// <summary>
        /// New cases to append on Save, in the order they were last registered.
        /// </summary>
        private readonly List<TestCase> testCasesToAdd = new List<TestCase>();
        /// <summary>
        /// Suite ids not yet claimed. Whatever is left at Save goes to the remaining-test-cases
        /// strategy.
        /// </summary>
        private readonly List<int> remainingTestCases = new List<int>();
        /// <summary>
        /// Ids already claimed, so registering the same case again neither re-queues it nor adds a
        /// duplicate.
        /// </summary>
        private readonly HashSet<int> testCasesKept = new HashSet<int>();
        private readonly ITestSuiteRemainingTestCasesSinchronization remainingTestCasesSinchronization;
        private readonly TestManagementHttpClient testManagementHttpClient;
        private readonly ITestCaseManager testCaseManager;
        private readonly SyncSettings syncSettings;

        /// <summary>
        /// Set by a real title change or by RemoveTestCase, and cleared by Save.
        /// </summary>
        bool isDirtyInternal;
        internal StaticTestSuite TestSuite { get; set; }
        public bool IsNew { get; set; }

        public bool IsDirty
        {
            // Leftover unclaimed ids make the suite dirty only when the strategy reports that
            // processing them can change the suite.
            get { return isDirtyInternal || testCasesToAdd.Any() || (remainingTestCases.Any() && remainingTestCasesSinchronization.CanMakeTestSuiteDirty); }
        }

        public int Id
        {
            get
            {
                if (IsNew)
                    throw new BelroDorException("The ID of a new test case cannot be retrieved before saving it.");
                return TestSuite.Id.Value;
            }
        }

        public string Title
        {
            get { return TestSuite.Name; }
            set
            {
                if (TestSuite.Name != value)
                {
                    TestSuite.Name = value;
                    // Only an actual change marks the suite dirty, so assigning the same title
                    // does not force a save.
                    isDirtyInternal = true;
                }
            }
        }

        internal StaticTestSuiteSynchronizer(StaticTestSuite testSuite, ITestSuiteRemainingTestCasesSinchronization remainingTestCasesSinchronization, TestManagementHttpClient testManagementHttpClient, ITestCaseManager testCaseManager, SyncSettings syncSettings)
        {
            this.remainingTestCasesSinchronization = remainingTestCasesSinchronization;
            this.testManagementHttpClient = testManagementHttpClient;
            this.testCaseManager = testCaseManager;
            this.syncSettings = syncSettings;

            TestSuite = testSuite;
            IsNew = testSuite.IsNew;
            // A snapshot of the ids at load time. TestSuite.TestCaseIds itself is later changed by
            // RemoveTestCase and Save.
            remainingTestCases.AddRange(testSuite.TestCaseIds);

            syncSettings.OutputWriter.WriteLine(string.Format("Test Suite #{0} '{1}' loaded with {2} test cases", testSuite.Id, testSuite.Name, remainingTestCases.Count));
        }

        public void AddTestCase(ITestCaseSynchronizer testCase)
        {
            var testCaseSynchronizer = testCase as TestCaseSynchronizer;
            if (testCaseSynchronizer == null)
                throw new System.ArgumentException("testCase must be of type TestCaseSynchronizer", "testCase");

            // The case must already be saved because its Id is what gets claimed or appended.
            if (testCaseSynchronizer.IsDirty)
                throw new System.ArgumentException("testCase must be saved", "testCase");

            
            //check if it is already visited
            var rmIndex = remainingTestCases.FindIndex(id => id == testCaseSynchronizer.Id);
            // Example: a suite loaded with ids [5, 7] gets AddTestCase(7). The id 7 moves to kept,
            // and only 5 is left for the strategy at Save.
            if (rmIndex >= 0)
            {
                remainingTestCases.RemoveAt(rmIndex);
                testCasesKept.Add(testCaseSynchronizer.Id);
                return;
            }

            //add to new cases
            if (!testCasesKept.Contains(testCaseSynchronizer.Id))
            {
                //remove first (it will change the order)
                var index = testCasesToAdd.FindIndex(tc => tc.Id == testCaseSynchronizer.Id);
                if (index >= 0)
                    testCasesToAdd.RemoveAt(index);
                testCasesToAdd.Add(testCaseSynchronizer.TestCase);
            }
        }

        /// <summary>
        /// Claims by id only, like the first branch of AddTestCase. It returns false when the id
        /// was never in the suite or was already claimed.
        /// </summary>
        public bool DoNotRemoveTestCase(int testCaseId)
        {
            //check if it is already visited
            var rmIndex = remainingTestCases.FindIndex(id => id == testCaseId);
            if (rmIndex >= 0)
            {
                remainingTestCases.RemoveAt(rmIndex);
                testCasesKept.Add(testCaseId);
                return true;
            }

            return false;
        }

        public void RemoveTestCase(ITestCaseSynchronizer testCaseSynchronizer)
        {
            // Edits the suite's own id list directly and leaves remainingTestCases as it is.
            if (TestSuite.TestCaseIds.Contains(testCaseSynchronizer.Id))
            {
                TestSuite.TestCaseIds.Remove(testCaseSynchronizer.Id);
                isDirtyInternal = true;
            }
        }

        public void Save()
        {
            if (!IsDirty)
            {
                syncSettings.OutputWriter.WriteLine(string.Format("Test suite '{0}' up-to-date", Title));
                return;
            }

            syncSettings.OutputWriter.WriteLine(string.Format("Adding {0} test cases to test suite '{1}'", testCasesToAdd.Count, Title));
            if (testCasesToAdd.Any())
                TestSuite.TestCaseIds.AddRange(testCasesToAdd.Select(tc => tc.Id ?? 0));

            if (remainingTestCases.Any())
                remainingTestCasesSinchronization.ProcessRemainingTestCases(this, remainingTestCases.Select(GetTestCase).ToArray(), syncSettings);

            TestSuite.Save(testManagementHttpClient);

            isDirtyInternal = false;
            remainingTestCases.Clear();
            // The saved membership becomes the new baseline, so a later round of registrations
            // starts with every current id unclaimed.
            remainingTestCases.AddRange(TestSuite.TestCaseIds);
            testCasesToAdd.Clear();
            IsNew = false;
        }

        private ITestCaseSynchronizer GetTestCase(int id)
        {
            // Goes through the manager, which loads the work item again for each id.
            return testCaseManager.Open(id);
        }
    }
}
