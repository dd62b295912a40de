/*
 * Tracks the membership of a static test suite during a sync and applies the changes on save.
 * After initialization, every test case id already in the suite sits in the remaining list.
 * AddTestCase or DoNotRemoveTestCase moves a matching id into the kept set, while test cases not
 * yet in the suite are queued for adding. On save, queued ids are added, every id still remaining
 * is removed and passed to the callback, and the base save runs. The three collections are then
 * rebuilt from the suite's current ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Integration.TestCaseManagement;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class StaticTestSuiteSynchronizer : TestSuiteSynchronizer
    {
        private readonly List<TestCase> _testCasesToAdd = new List<TestCase>();
        /// <summary>
        /// Suite ids not yet claimed in this sync, and whatever is left at save is removed. Each
        /// claim removes only the first matching occurrence.
        /// </summary>
        private readonly List<int> _remainingTestCases = new List<int>();
        private readonly HashSet<int> _testCasesKept = new HashSet<int>();

        internal StaticTestSuiteSynchronizer(TypedWrappers.StaticTestSuite testSuite, Services.ITestManagementHttpClient testManagementHttpClient, TestCaseManager testCaseManager, SyncSettings syncSettings, BelroDorTracer tracer) : base(testSuite, tracer, testCaseManager, syncSettings, testManagementHttpClient)
        {
        }

        protected override void InitializeWithTestCaseIds()
        {
            _remainingTestCases.AddRange(_testSuite.TestCaseIds);
        }

        public override bool IsDirty => base.IsDirty || _testCasesToAdd.Any() || _remainingTestCases.Any();

        /// <summary>
        /// Sums the three collections, so 3 remaining, 2 kept and 1 queued give a count of 6.
        /// </summary>
        public override int TestCaseCount => _remainingTestCases.Count + _testCasesKept.Count + _testCasesToAdd.Count;

        public void AddTestCase(TestCaseSynchronizer testCase)
        {
            if (testCase == null)
                throw new ArgumentException("testCase must be of type TestCaseSynchronizer", nameof(testCase));
            if (testCase.IsDirty)
                throw new ArgumentException("testCase must be saved", nameof(testCase));

            var testCaseNumericId = testCase.Id.GetNumericId();

            var alreadyRegisteredIndex = _remainingTestCases.FindIndex(id => id == testCaseNumericId);
            if (alreadyRegisteredIndex >= 0)
            {
                _remainingTestCases.RemoveAt(alreadyRegisteredIndex);
                _testCasesKept.Add(testCaseNumericId);
                return;
            }

            // An id kept earlier is already in the suite, so nothing is queued for it.
            if (_testCasesKept.Contains(testCaseNumericId))
                return;

            //remove existing potential semantic duplicate first
            var alreadyAddedIndex = _testCasesToAdd.FindIndex(tc => tc.Identifier.GetNumericId() == testCaseNumericId);
            if (alreadyAddedIndex >= 0)
            {
                _testCasesToAdd.RemoveAt(alreadyAddedIndex);
            }

            _testCasesToAdd.Add(testCase.TestCase);
        }

        /// <summary>
        /// Returns true only when the id was still remaining and is now kept. It returns false when
        /// the id was never in the suite or was already claimed.
        /// </summary>
        public bool DoNotRemoveTestCase(TestCaseIdentifier testCaseId)
        {
            var testCaseNumericId = testCaseId.GetNumericId();
            var alreadyRegisteredIndex = _remainingTestCases.FindIndex(id => id == testCaseNumericId);
            if (alreadyRegisteredIndex >= 0)
            {
                _remainingTestCases.RemoveAt(alreadyRegisteredIndex);
                _testCasesKept.Add(testCaseNumericId);
                return true;
            }

            return false;
        }

        public void RemoveTestCase(TestCaseSynchronizer testCaseSynchronizer)
        {
            var numericId = testCaseSynchronizer.Id.GetNumericId();
            // Edits the suite's id list directly and marks the suite dirty. Ids that are not in
            // the list are ignored.
            if (_testSuite.TestCaseIds.Contains(numericId))
            {
                _testSuite.TestCaseIds.Remove(numericId);
                SetDirty();
            }
        }

        protected override void SaveTestSuite(Action<TestCaseSynchronizer> onRemoveTestCase)
        {

            _tracer?.LogVerbose($"Adding {_testCasesToAdd.Count} test cases to test suite '{Title}'");
            if (_testCasesToAdd.Any())
            {
                _testSuite.AssertStaticTestSuite().AddTestCaseIds(_testCasesToAdd.Select(tc => tc.Identifier.GetExistingNumericId()));
            }

            ProcessRemainingTestCases(onRemoveTestCase);

            // Runs after the additions and removals have been applied to the suite's id list.
            base.SaveTestSuite(onRemoveTestCase);

            // Restores the state that initialization produces: every current suite id counts as
            // remaining again, with nothing kept or queued.
            _remainingTestCases.Clear();
            _testCasesKept.Clear();
            _remainingTestCases.AddRange(_testSuite.TestCaseIds);
            _testCasesToAdd.Clear();
        }

        private void ProcessRemainingTestCases(Action<TestCaseSynchronizer> onRemoveTestCase)
        {
            var remainingTestCases = GetRemainingTestCases();
            if (remainingTestCases.Length == 0)
                return;

            _tracer?.LogVerbose($"Removing {remainingTestCases.Length} test cases from test suite '{Title}'");
            foreach (var testCase in remainingTestCases)
            {
                RemoveTestCase(testCase);
                onRemoveTestCase?.Invoke(testCase);
            }
        }

        public TestCaseSynchronizer[] GetRemainingTestCases()
        {
            // Each remaining id is resolved through the base GetTestCase as an identifier for an
            // existing test case.
            return _remainingTestCases
                .Select(id => GetTestCase(TestCaseIdentifier.CreateExistingFromNumericId(id)))
                .ToArray();
        }
    }
}
