/*
 * Tracks membership changes to a static test suite between saves. The suite's current test case
 * IDs start as remaining; each ID the caller confirms moves to kept, and cases not yet in the
 * suite are queued to add. On save, queued cases are added, the IDs still remaining are removed
 * from the suite and reported through the callback, and the three collections are rebuilt from the
 * saved suite for the next round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class StaticTestSuiteSynchronizer : TestSuiteSynchronizer
    {
        /// <summary>
        /// An ID sits in at most one of these: remaining means on the server but not yet confirmed,
        /// kept means confirmed, and the add list holds cases new to the suite.
        /// </summary>
        private readonly List<TestCase> _testCasesToAdd = new List<TestCase>();
        private readonly List<int> _remainingTestCases = new List<int>();
        private readonly HashSet<int> _testCasesKept = new HashSet<int>();

        public override bool IsDirty => base.IsDirty || _testCasesToAdd.Any() || _remainingTestCases.Any();
        /// <summary>
        /// Counts the suite as it stands now, not after removal. For a suite with IDs 1, 2, 3 after
        /// AddTestCase for 1 and for a new 9: remaining {2, 3}, kept {1}, add {9}, giving 4.
        /// </summary>
        public override int TestCaseCount => _remainingTestCases.Count + _testCasesKept.Count + _testCasesToAdd.Count;

        internal StaticTestSuiteSynchronizer(StaticTestSuite testSuite, Services.ITestManagementHttpClient testManagementHttpClient,
            TestCaseManager testCaseManager, SyncSettings syncSettings, BelroDorTracer tracer)
            : base(testSuite, tracer, testCaseManager, syncSettings, testManagementHttpClient)
        {
        }

        protected override void InitializeWithTestCaseIds()
        {
            _remainingTestCases.AddRange(_testSuite.TestCaseIds);
        }

        /// <summary>
        /// Only a saved TestCaseSynchronizer is accepted; anything else throws ArgumentException.
        /// </summary>
        public void AddTestCase(ITestCaseSynchronizer testCase)
        {
            var typedTestCase = testCase as TestCaseSynchronizer;
            if (typedTestCase == null)
                throw new ArgumentException(@"testCase must be of type TestCaseSynchronizer", nameof(testCase));

            if (typedTestCase.IsDirty)
                throw new ArgumentException(@"testCase must be saved", nameof(testCase));

            int i = _remainingTestCases.FindIndex(id => id == typedTestCase.Id);
            if (i >= 0) //test should be kept
            {
                _remainingTestCases.RemoveAt(i);
                _testCasesKept.Add(typedTestCase.Id);
            }
            else if (!_testCasesKept.Contains(typedTestCase.Id))
            {
                // A case queued earlier with the same Id is replaced, so the latest TestCase
                // object is the one added.
                var iTestCase = _testCasesToAdd.FindIndex(tc => tc.Id == typedTestCase.Id); //should update
                if (iTestCase >= 0)
                    _testCasesToAdd.RemoveAt(iTestCase);
                _testCasesToAdd.Add(typedTestCase.TestCase);
            }
        }

        /// <summary>
        /// Returns true only when the ID was still remaining and is now kept; returns false for IDs
        /// already kept or never in the suite.
        /// </summary>
        public bool DoNotRemoveTestCase(int testCaseId)
        {
            int i = _remainingTestCases.FindIndex(id => id == testCaseId);
            if (i >= 0) //test should be kept
            {
                _remainingTestCases.RemoveAt(i);
                _testCasesKept.Add(testCaseId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Edits only the suite's ID list and marks it dirty; the three tracking collections are
        /// left as they are.
        /// </summary>
        public void RemoveTestCase(ITestCaseSynchronizer testCaseSynchronizer)
        {
            if (_testSuite.TestCaseIds.Contains(testCaseSynchronizer.Id))
            {
                _testSuite.TestCaseIds.Remove(testCaseSynchronizer.Id);
                SetDirty();
            }
        }

        /// <summary>
        /// Adds run before removals, and both before the base save writes the suite.
        /// </summary>
        protected override void SaveTestSuite(Action<ITestCaseSynchronizer>? onRemoveTestCase)
        {
            _tracer?.LogDebug($"Adding {_testCasesToAdd.Count} test cases to test suite '{Title}'");

            if (_testCasesToAdd.Any())
            {
                // An Id without a value is sent as 0.
                _testSuite.AssertStaticTestSuite().AddTestCaseIds(_testCasesToAdd.Select(tc => tc.Id.GetValueOrDefault()));
            }

            ProcessRemainingTestCases(onRemoveTestCase);

            base.SaveTestSuite(onRemoveTestCase);

            // The collections are reset from the suite's IDs after the save, so every saved case
            // becomes remaining again and must be confirmed in the next round.
            _remainingTestCases.Clear();
            _testCasesKept.Clear();
            _remainingTestCases.AddRange(_testSuite.TestCaseIds);
            _testCasesToAdd.Clear();
        }

        private void ProcessRemainingTestCases(Action<ITestCaseSynchronizer>? onRemoveTestCase)
        {
            var testCaseSynchronizers = GetRemainingTestCases();
            if (testCaseSynchronizers.Length > 0)
                _tracer?.LogDebug(
                    $"Removing {testCaseSynchronizers.Length} test cases from test suite '{Title}'");

            foreach (var testCase in testCaseSynchronizers)
            {
                RemoveTestCase(testCase);

                onRemoveTestCase?.Invoke(testCase);
            }
        }

        /// <summary>
        /// Each remaining ID is mapped through the base class's GetTestCase.
        /// </summary>
        public ITestCaseSynchronizer[] GetRemainingTestCases()
        {
            return _remainingTestCases.Select(GetTestCase).ToArray();
        }
    }
}
