/*
 * Exposes a static test suite as a managed-list remote scope by handing every list operation to a
 * StaticTestSuiteSynchronizer. The overrides are the hooks the base class calls to read the
 * suite's test case ids, add or remove entries and save. The synchronizer also supplies the dirty
 * and new flags and the title and id used in the description, so scope and synchronizer share a
 * single view of the suite.
 */
using System.Collections.Generic;
using BelroDor.Configuration;
using BelroDor.Integration.RemoteScopes;
using BelroDor.Synchronization;
using BelroDor.Tracing;

namespace BelroDor.Integration.AzureDevOps.TestPlans
{
    public class AdoStaticTestSuiteRemoteScope : ManagedListRemoteScopeBase
    {
        /// <summary>
        /// Holds the suite's state and performs all reads, edits and saves for this scope.
        /// </summary>
        private readonly StaticTestSuiteSynchronizer _testSuiteSynchronizer;

        /// <summary>
        /// Removal count at which the long hint is produced: 10 removed cases give the hint, 9 give
        /// none.
        /// </summary>
        private const int REMOVED_TEST_CASE_HINT_THRESHOLD = 10;

        public AdoStaticTestSuiteRemoteScope(StaticTestSuiteSynchronizer _testSuiteSynchronizer, IManagedWorkItemSynchronizerManager synchronizerManager, IBelroDorTracer tracer, IBelroDorSettings settings) : base(tracer, settings, synchronizerManager)
        {
            this._testSuiteSynchronizer = _testSuiteSynchronizer;
        }

        public TestSuiteIdentifier TestSuiteId => _testSuiteSynchronizer.Id;

        /// <summary>
        /// A new suite has no id yet, so only the title is shown; an existing one gives e.g. "Test
        /// Suite scope 'Login' (#42)".
        /// </summary>
        public override string Description => _testSuiteSynchronizer.IsNew ? $"Test Suite scope '{_testSuiteSynchronizer.Title}'" : $"Test Suite scope '{_testSuiteSynchronizer.Title}' (#{_testSuiteSynchronizer.Id})";

        protected override bool IsListDirty => _testSuiteSynchronizer.IsDirty;
        protected override bool IsListNew => _testSuiteSynchronizer.IsNew;

        /// <summary>
        /// The suite's current test case ids become the starting content of the managed list.
        /// </summary>
        protected override IEnumerable<TestCaseIdentifier> InitializeList()
        {
            return _testSuiteSynchronizer.GetTestCaseIds();
        }

        protected override void AddTestCaseIds(IEnumerable<TestCaseIdentifier> testCaseIdentifiers)
        {
            _testSuiteSynchronizer.AddTestCaseIds(testCaseIdentifiers);
        }

        protected override void SaveList()
        {
            _testSuiteSynchronizer.Save();
        }

        protected override void SaveListDryRun()
        {
            _testSuiteSynchronizer.Save();
        }

        protected override void RemoveTestCaseFromList(TestCaseIdentifier testCaseIdentifier)
        {
            _testSuiteSynchronizer.RemoveTestCase(testCaseIdentifier);
        }

        /// <summary>
        /// Returns null when fewer cases than the threshold were removed, so a hint appears only
        /// for larger removals.
        /// </summary>
        protected override string GetRemoveHintMessage(ManagedWorkItemSynchronizer[] removedTestCases) =>
            removedTestCases.Length >= REMOVED_TEST_CASE_HINT_THRESHOLD
                ? "Many local test cases (scenario) were missing from the Test Suite that was used as remote scope. "
                  + "If this was caused by deleting a larger number of local test cases then you have nothing else to do, "
                  + "the remote scope has been updated accordingly. If you wanted to only add Test Cases to the Test Suite from multiple synchronization "
                  + "projects then you should not use the Test Suite as remote scope ('remote/scope/testSuite'), but configure a Test Case hierarchy "
                  + "using the 'hierarchies' configuration section. Find more information about that feature at https://docs.example/belrodor-hierarchies."
                : null;
    }
}
