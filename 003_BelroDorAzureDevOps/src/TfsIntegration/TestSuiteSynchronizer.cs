/*
 * Wraps a test suite with change tracking, per-configuration test point caching and saving. Create
 * returns StaticTestSuiteSynchronizer for static suites and this base class otherwise. Test case
 * ids are either already loaded in the wrapper when the constructor runs or loaded from the first
 * LoadTestPoints call. Both paths call InitializeWithTestCaseIds so subclasses can build state
 * from the ids. Save skips existing suites with no changes, gives new suites a dry-run identifier
 * in dry-run mode, and otherwise persists through the HTTP client and takes the saved numeric id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration.Services;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class TestSuiteSynchronizer : ITestSuiteReader
    {
        protected readonly BelroDorTracer _tracer;
        protected readonly TestCaseManager _testCaseManager;
        protected readonly SyncSettings _syncSettings;
        protected readonly ITestManagementHttpClient _testManagementHttpClient;
        /// <summary>
        /// Set by a Title change or SetDirty and cleared only after a real save, so a dry-run save
        /// leaves it set.
        /// </summary>
        private bool _isDirtyInternal = false;

        protected TestSuiteWrapper _testSuite;
        public TestSuiteIdentifier Id { get; private set; }
        public bool IsNew => Id.IsNew;
        public virtual bool IsDirty => _isDirtyInternal;

        public virtual int TestCaseCount
        {
            get
            {
                // Callers must run LoadTestPoints or GetTestPoints first unless the wrapper
                // arrived with its ids already loaded.
                if (!_testSuite.AreTestCaseIdsLoaded)
                {
                    throw new BelroDorException("Unable to retrieve test case count as the test cases are not loaded for this test suite yet.");
                }

                return _testSuite.TestCaseIds.Count;
            }
        }

        internal TestSuiteWrapper TestSuite => _testSuite;

        public int TestPlanId => _testSuite.TestPlanId;
        public int? RequirementId => _testSuite.RequirementId;

        public string Title
        {
            get { return _testSuite.Name; }
            set
            {
                // Assigning the current name keeps the suite clean, so Save makes no request for
                // an unchanged existing suite.
                if (_testSuite.Name != value)
                {
                    _testSuite.Name = value;
                    _isDirtyInternal = true;
                }
            }
        }

        /// <summary>
        /// Filled by LoadTestPoints and read by GetTestPoints; entries are never removed, so later
        /// GetTestPoints calls return the same array until LoadTestPoints is called again.
        /// </summary>
        protected readonly Dictionary<TestRunConfiguration, TestPointDetails[]> _testPointsByConfiguration = new Dictionary<TestRunConfiguration, TestPointDetails[]>();

        public TestSuiteSynchronizer(
            TestSuiteWrapper testSuite,
            BelroDorTracer tracer,
            TestCaseManager testCaseManager,
            SyncSettings syncSettings,
            ITestManagementHttpClient testManagementHttpClient)
        {
            _testSuite = testSuite;
            _tracer = tracer;
            _testCaseManager = testCaseManager;
            _syncSettings = syncSettings;
            _testManagementHttpClient = testManagementHttpClient;

            // A new suite keeps a placeholder identifier until SaveTestSuite or a dry-run save
            // replaces it.
            Id = _testSuite.IsNew ? TestSuiteIdentifier.CreateNew() : TestSuiteIdentifier.CreateExisting(_testSuite.Id.Value);

            // If the ids are not loaded yet, subclass initialization waits until LoadTestPoints
            // supplies them.
            if (testSuite.AreTestCaseIdsLoaded)
            {
                InitializeWithTestCaseIds();
            }
        }


        protected virtual void InitializeWithTestCaseIds()
        {
        }

        internal TestSuiteWrapper InternalGetTestSuite()
        {
            return _testSuite;
        }

        protected TestCaseSynchronizer GetTestCase(TestCaseIdentifier id)
        {
            return _testCaseManager.Open(id);
        }

        public TestPointDetails[] LoadTestPoints(TestRunConfiguration configuration)
        {
            var testPoints = _testCaseManager.GetTestPoints(TestPlanId, this.Id.GetExistingNumericId(), configuration).ToArray();
            _testPointsByConfiguration[configuration] = testPoints;
            // The suite's test case ids come from the test points of whichever configuration is
            // loaded first.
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
            if (_testPointsByConfiguration.TryGetValue(configuration, out var testPoints))
            {
                return testPoints;
            }

            return LoadTestPoints(configuration);
        }

        public TestConfigurationReference[] GetAssignedConfigurations()
        {
            return _testSuite.GetAssignedConfigurations(_tracer);
        }

        protected void SetDirty()
        {
            _isDirtyInternal = true;
        }

        public void Save(Action<TestCaseSynchronizer> onRemoveTestCase = null)
        {
            // For example, an existing suite whose title never changed logs and returns, while a
            // new suite always goes on to be saved even if nothing was marked dirty.
            if (!IsDirty && !IsNew)
            {
                _tracer?.LogVerbose($"Test suite '{Title}' up-to-date");
                return;
            }

            if(_syncSettings.IsDryRun)
            {
                SaveTestSuiteDryRun();
                return;
            }

            SaveTestSuite(onRemoveTestCase);
        }

        private void SaveTestSuiteDryRun()
        {
            // An existing suite keeps its real id in dry-run mode; only new suites get a dry-run
            // identifier.
            if (IsNew)
            {
                Id = TestSuiteIdentifier.CreateDryRun();
            }
            _tracer.TraceInformation("Skip saving Test Suite because dry-run mode is enabled.");
        }

        protected virtual void SaveTestSuite(Action<TestCaseSynchronizer> onRemoveTestCase)
        {
            _testSuite.Save(_testManagementHttpClient);
            // The dirty flag is cleared only after the wrapper's save returns, so a failed save
            // leaves the suite dirty.
            _isDirtyInternal = false;

            Id = TestSuiteIdentifier.CreateExisting(_testSuite.Id.Value);
        }

        public static TestSuiteSynchronizer Create(
            TestSuiteWrapper testSuite,
            ITestManagementHttpClient testManagementHttpClient,
            TestCaseManager testCaseManager,
            SyncSettings syncSettings,
            BelroDorTracer tracer)
        {
            if(testSuite == null)
            {
                throw new ArgumentNullException(nameof(testSuite));
            }

            // AssertStaticTestSuite supplies the static-typed wrapper that the subclass
            // constructor takes.
            if (testSuite.IsStaticTestSuite)
            {
                return new StaticTestSuiteSynchronizer(testSuite.AssertStaticTestSuite(), testManagementHttpClient, testCaseManager, syncSettings, tracer);
            }

            return new TestSuiteSynchronizer(testSuite, tracer, testCaseManager, syncSettings, testManagementHttpClient);
        }
    }
}
