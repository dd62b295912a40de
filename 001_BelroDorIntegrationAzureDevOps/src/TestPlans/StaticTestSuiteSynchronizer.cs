/*
 * Wraps a static test suite, whose test cases are an explicit list, so callers can read, add and
 * remove test case ids, either by identifier or by work item synchronizer. Each successful change
 * edits the id list held by the typed wrapper and marks the synchronizer dirty. The inherited Save
 * later pushes the difference to the server. Reading the ids requires them to be loaded first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.AzureDevOps.TestPlans.TypedWrappers;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.TestPlans
{
    /// <summary>
    /// A static test suite is a test suite that has a list of test cases listed explicitly instead of being
    /// generated based a query.
    /// </summary>
    public class StaticTestSuiteSynchronizer : TestSuiteSynchronizer
    {
        internal StaticTestSuiteSynchronizer(
            StaticTestSuite testSuite,
            ITestManagementHttpClient testManagementHttpClient,
            IManagedWorkItemSynchronizerManager synchronizerManager,
            AdoTestSuiteManager testSuiteManager,
            BelroDorSettings settings,
            BelroDorTracer tracer)
            : base(
                testSuite,
                tracer,
                synchronizerManager,
                settings,
                testManagementHttpClient,
                testSuiteManager)
        {
        }

        /// <summary>
        /// This method loads the test case ids from the provided test suite
        /// </summary>
        /// <exception cref="BelroDorException">When the test case ids of the test suite are not loaded</exception>
        public IEnumerable<TestCaseIdentifier> GetTestCaseIds()
        {
            // Throws rather than returning an empty list when the ids were never fetched, so
            // callers can't mistake an unloaded suite for an empty one.
            if (!this._testSuite.AreTestCaseIdsLoaded)
            {
                throw new BelroDorException(
                    ErrorCode.AreaPathNotPartOfRequirementAreaPath,
                    "The Test Cases of this Static Test Suite are not loaded.");
            }

            // The Select is deferred, so the result reads the live id list each time it is
            // enumerated and reflects later adds and removes.
            return this._testSuite.TestCaseIds.Select(
                (id) => TestCaseIdentifier.CreateFromNumericId(id));
        }

        public int AddTestCaseIds(IEnumerable<TestCaseIdentifier> testCaseIds)
        {
            // Except drops ids already in the suite and also collapses duplicates within the
            // input. For example, existing [7] plus input [5, 5, 7] yields [5] and a return value
            // of 1.
            var numericIds = testCaseIds.Select((id) => id.GetNumericId()).Except(this._testSuite.TestCaseIds)
                .ToArray();

            // When nothing is new, there is no change and no dirty flag, so Save stays a no-op.
            if (numericIds.Length == 0)
            {
                return 0;
            }

            // Appends through the typed static wrapper, which holds the tracked list that is
            // diffed when the suite is saved.
            var suite = this._testSuite.AssertStaticTestSuite();
            suite.AddTestCaseIds(numericIds);
            this.SetDirty();
            // Returns the count of ids actually added, not the count of ids passed in.
            return numericIds.Length;
        }

        public void AddTestCaseId(TestCaseIdentifier testCaseId)
        {
            this.AddTestCaseIds(new[] { testCaseId });
        }

        public void AddTestCase(ManagedWorkItemSynchronizer testCase)
        {
            this.AddTestCaseId(testCase.Id.AsTestCaseIdentifier());
        }

        public bool RemoveTestCase(ManagedWorkItemSynchronizer testCaseSynchronizer)
        {
            return this.RemoveTestCase(testCaseSynchronizer.Id.AsTestCaseIdentifier());
        }

        public bool RemoveTestCase(TestCaseIdentifier testCaseIdentifier)
        {
            var numericId = testCaseIdentifier.GetNumericId();
            // An unknown id returns false and leaves the dirty flag untouched.
            if (this._testSuite.TestCaseIds.Contains(numericId))
            {
                this._testSuite.TestCaseIds.Remove(numericId);
                this.SetDirty();
                return true;
            }

            return false;
        }
    }
}
