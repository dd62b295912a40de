/*
 * Wraps a TestSuiteWrapper, tracks whether it changed, and saves it only when it is dirty or new.
 * Test points are fetched per run configuration through TestCaseManager and cached in a
 * dictionary. When the suite's test case ids are not loaded yet, the first fetch fills them from
 * those points and then runs the InitializeWithTestCaseIds hook. Create returns a
 * StaticTestSuiteSynchronizer for static suites and this base class for any other suite.
 * Subclasses can override IsDirty, TestCaseCount, the initialization hook and SaveTestSuite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class TestSuiteSynchronizer : ITestSuiteReader
    {
        protected readonly BelroDorTracer _tracer;
        protected readonly TestCaseManager _testCaseManager;
        protected readonly SyncSettings _syncSettings;
        protected readonly ITestManagementHttpClient _testManagementHttpClient;

        /// <summary>
        /// Set by the Title setter or by SetDirty, and cleared once the base SaveTestSuite has
        /// written the suite.
        /// </summary>
        private bool _isDirtyInternal;

        protected TestSuiteWrapper _testSuite;


        public bool IsNew { get; set; }

        public virtual bool IsDirty {
            get { return _isDirtyInternal; }
        }

        public virtual int TestCaseCount
        {
            get
            {
                // Throws instead of returning zero, so ids that are not loaded are never mistaken
                // for an empty suite; LoadTestPoints loads them.
                if (!_testSuite.AreTestCaseIdsLoaded)
                    throw new BelroDorException("Unable to retrieve test case count as the test cases are not loaded for this test suite yet.");

                return _testSuite.TestCaseIds.Count;
            }
        }

        public int Id 
        {
            get 
            {
                // A suite that has not been saved has no server id, so it gets a clear error
                // instead of a failure from reading the nullable Id.Value.
                if (IsNew)
                    throw new BelroDorException("The ID of a new test suite cannot be retrieved before saving it.");

                return _testSuite.Id.Value;
            }
        }

        public int TestPlanId
        {
            get { return _testSuite.TestPlanId; }
        }

        public int? RequirementId
        {
            get
            {
                return _testSuite.RequirementId;
            }
        }

        public string Title 
        {
            get { return _testSuite.Name; }
            set
            {
                // Assigning the same name leaves the suite clean, which lets Save skip the server
                // call.
                if (_testSuite.Name != value)
                {
                    _testSuite.Name = value;
                    _isDirtyInternal = true;
                }
            }
        }

        /// <summary>
        /// Cache keyed by run configuration. LoadTestPoints fills it and GetTestPoints reads it.
        /// </summary>
        protected readonly Dictionary<TestRunConfiguration, TestPointDetails[]> _testPointsByConfiguration = new Dictionary<TestRunConfiguration, TestPointDetails[]>();

        public TestSuiteSynchronizer(TestSuiteWrapper testSuite, BelroDorTracer tracer, TestCaseManager testCaseManager, SyncSettings syncSettings, ITestManagementHttpClient testManagementHttpClient)
        {
            _testSuite = testSuite;
            _tracer = tracer;
            _testCaseManager = testCaseManager;
            _syncSettings = syncSettings;
            _testManagementHttpClient = testManagementHttpClient;
            IsNew = testSuite.IsNew;

            // If the wrapper already holds its test case ids, subclasses initialize right away;
            // otherwise initialization waits for the first LoadTestPoints.
            if(testSuite.AreTestCaseIdsLoaded)
                InitializeWithTestCaseIds();
        }

        protected virtual void InitializeWithTestCaseIds()
        {
        }

        internal TestSuiteWrapper InternalGetTestSuite()
        {
            return _testSuite;
        }

        protected ITestCaseSynchronizer GetTestCase(int id)
        {
            return _testCaseManager.Open(id);
        }

        public TestPointDetails[] LoadTestPoints(TestRunConfiguration configuration)
        {
            // Reads Id, so this throws for an unsaved suite. It always queries the service and
            // overwrites the cached entry for this configuration.
            var testPoints = _testCaseManager.GetTestPoints(TestPlanId, Id, configuration).ToArray();
            _testPointsByConfiguration[configuration] = testPoints;
            // Only the first load fills the ids, from the points' TestCaseId values; later loads,
            // even for other configurations, leave them unchanged.
            if (!_testSuite.AreTestCaseIdsLoaded)
            {
                _testSuite.LoadTestCaseIds(testPoints.Select(p => p.TestCaseId));
                InitializeWithTestCaseIds();
            }
            return testPoints;
        }

        public void AssertStaticTestSuite()
        {
            _testSuite.AssertStaticTestSuite();
        }

        public TestPointDetails[] GetTestPoints(TestRunConfiguration configuration)
        {
            // A cached array is returned as it is; call LoadTestPoints to refresh it.
            if (_testPointsByConfiguration.TryGetValue(configuration, out TestPointDetails[] testPoints))
                return testPoints;
            return LoadTestPoints(configuration);
        }

        protected void SetDirty()
        {
            _isDirtyInternal = true;
        }

        public void Save(Action<ITestCaseSynchronizer> onRemoveTestCase = null)
        {
            // A suite that is neither dirty nor new is only logged and nothing is sent to the
            // server.
            if (!IsDirty && !IsNew)
            {
                _tracer?.LogDebug($"Test suite '{Title}' up-to-date");
                return;
            }

            SaveTestSuite(onRemoveTestCase);
            // Cleared after saving, so Id becomes readable and later calls to Save can skip clean
            // suites.
            IsNew = false;
        }

        protected virtual void SaveTestSuite(Action<ITestCaseSynchronizer> onRemoveTestCase)
        {
            // The base version saves the wrapper through the test management client and then
            // clears the dirty flag.
            _testSuite.Save(_testManagementHttpClient);
            _isDirtyInternal = false;
        }

        public static TestSuiteSynchronizer Create(TestSuiteWrapper testSuite, ITestManagementHttpClient testManagementHttpClient, TestCaseManager testCaseManager, SyncSettings syncSettings, BelroDorTracer tracer)
        {
            if (testSuite == null)
                throw new ArgumentNullException(nameof(testSuite));

            // Static suites get the subclass, built from the wrapper that AssertStaticTestSuite
            // returns.
            if (testSuite.IsStaticTestSuite)
                return new StaticTestSuiteSynchronizer(testSuite.AssertStaticTestSuite(), testManagementHttpClient, testCaseManager, syncSettings, tracer);

            return new TestSuiteSynchronizer(testSuite, tracer, testCaseManager, syncSettings, testManagementHttpClient);
        }
    }
}
