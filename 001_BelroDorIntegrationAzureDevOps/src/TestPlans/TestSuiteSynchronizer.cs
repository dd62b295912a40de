/*
 * Tracks one Azure DevOps test suite for synchronization. It exposes the suite's identity, title,
 * parent and requirement, counts its test cases, caches test points per run configuration and
 * saves changes. A dirty flag, set by the title setter and by subclasses through SetDirty, decides
 * together with IsNew whether Save does anything. Save writes through the wrapper unless dry-run
 * mode is on, then refreshes the identifier from the wrapper. Create picks the static subclass for
 * static suites and this class for all others.
 */
using System;
using System.Collections.Generic;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.AzureDevOps.TestPlans.TypedWrappers;
using BelroDor.Integration.AzureDevOps.TestRuns;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.TestPlans
{
    public class TestSuiteSynchronizer : ITestSuiteReader
    {
        protected readonly BelroDorTracer _tracer;
        protected readonly IManagedWorkItemSynchronizerManager SynchronizerManager;
        protected readonly AdoTestSuiteManager _testSuiteManager;
        protected readonly BelroDorSettings _settings;
        protected readonly ITestManagementHttpClient _testManagementHttpClient;

        /// <summary>
        /// Set by title changes and by SetDirty, and cleared only after a real save. IsDirty also
        /// counts a new suite as dirty.
        /// </summary>
        private bool _isDirtyInternal;
        protected TestSuiteWrapper _testSuite;

        public TestSuiteIdentifier Id { get; private set; }
        /// <summary>
        /// A suite with no parent id is treated as the root suite.
        /// </summary>
        public bool IsRoot => !this._testSuite.ParentSuiteId.HasValue;

        public TestSuiteIdentifier ParentSuiteId
        {
            get
            {
                if (this._testSuite.ParentSuiteId.HasValue)
                {
                    return TestSuiteIdentifier.CreateExisting(this._testSuite.ParentSuiteId.Value);
                }

                return null;
            }
        }

        /// <summary>
        /// If this is a new Test Suite that has no corresponding Remote ADO Test Suite Object
        /// </summary>
        public bool IsNew => this.Id.IsNew;

        /// <summary>
        /// Returns true when the remote Test Suite Object is must be saved.
        /// </summary>
        public virtual bool IsDirty => this._isDirtyInternal || this.IsNew;

        /// <summary>
        /// Returns the number of test cases within the Test Suite
        /// </summary>
        public virtual int GetTestCaseCount()
        {
            // Fetches the ids first if needed, so the count never comes from an unloaded list.
            this._testSuite.EnsureTestCaseIdsLoaded();
            return this._testSuite.TestCaseIds.Count;
        }

        internal TestSuiteWrapper TestSuite => this._testSuite;

        public TestPlanIdentifier TestPlanId => this._testSuite.TestPlanIdentifier;

        public int? RequirementId => this._testSuite.RequirementId;
        public string Title
        {
            get => this._testSuite.Name;

            set
            {
                // Assigning the same title leaves the suite clean and avoids a needless save.
                if (this._testSuite.Name != value)
                {
                    this._testSuite.Name = value;
                    this._isDirtyInternal = true;
                }
            }
        }

        /// <summary>
        /// Cache of test points keyed by run configuration. LoadTestPoints fills it and
        /// GetTestPoints reads it.
        /// </summary>
        protected readonly Dictionary<TestRunConfiguration, TestPointDetails[]> _testPointsByConfiguration =
            new Dictionary<TestRunConfiguration, TestPointDetails[]>();

        public TestSuiteSynchronizer(TestSuiteWrapper testSuite, BelroDorTracer tracer, IManagedWorkItemSynchronizerManager synchronizerManager, BelroDorSettings settings, ITestManagementHttpClient testManagementHttpClient, AdoTestSuiteManager testSuiteManager)
        {
            this._testSuite = testSuite;
            this._tracer = tracer;
            this.SynchronizerManager = synchronizerManager;
            this._settings = settings;
            this._testManagementHttpClient = testManagementHttpClient;
            this._testSuiteManager = testSuiteManager;
            // A new suite gets a new-style identifier; an existing one wraps the remote numeric
            // id.
            this.Id = this._testSuite.IsNew ? TestSuiteIdentifier.CreateNew() : TestSuiteIdentifier.CreateExisting(this._testSuite.Id.Value);

            if (testSuite.AreTestCaseIdsLoaded)
            {
                // This virtual call runs before any derived constructor body, so an override must
                // not depend on fields that body sets.
                this.InitializeWithTestCaseIds();
            }
        }

        protected virtual void InitializeWithTestCaseIds()
        {
        }

        internal TestSuiteWrapper InternalGetTestSuite()
        {
            return this._testSuite;
        }

        protected ManagedWorkItemSynchronizer GetTestCase(TestCaseIdentifier id)
        {
            return this.SynchronizerManager.OpenTestCase(id);
        }

        public TestPointDetails[] LoadTestPoints(TestRunConfiguration configuration)
        {
            // Always queries the server and overwrites the cached entry, so calling this refreshes
            // what GetTestPoints returns for that configuration.
            var testPoints = this._testSuiteManager.GetTestPoints(this.TestPlanId,
                this.Id.GetExistingNumericId(),
                configuration);

            this._testPointsByConfiguration[configuration] = testPoints;

            return testPoints;
        }

        public void AssertStaticTestSuite()
        {
            this._testSuite.AssertStaticTestSuite();
        }

        public TestPointDetails[] GetTestPoints(TestRunConfiguration configuration)
        {
            // Served from the cache when present; otherwise loaded once and cached.
            if (this._testPointsByConfiguration.TryGetValue(configuration, out var points))
            {
                return points;
            }

            return this.LoadTestPoints(configuration);
        }

        public Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestConfigurationReference[] GetAssignedConfigurations()
        {
            return this._testSuite.GetAssignedConfigurations(this._tracer);
        }

        protected void SetDirty()
        {
            this._isDirtyInternal = true;
        }

        /// <summary>
        /// Saves or updates the remote Test Suite object
        /// </summary>
        public void Save()
        {
            // A clean, existing suite is not sent to the server at all.
            if (!this.IsDirty)
            {
                this._tracer?.LogVerbose($"Test suite '{this.Title}' up-to-date");
                return;
            }

            if (this._settings.IsDryRun)
            {
                this.SaveTestSuiteDryRun();
                return;
            }

            this.SaveTestSuite();
        }

        private void SaveTestSuiteDryRun()
        {
            if (this.IsNew)
            {
                // Gives a new suite a dry-run identifier even though nothing was created remotely;
                // the dirty flag stays set.
                this.Id = TestSuiteIdentifier.CreateDryRun();
            }

            this._tracer.TraceInformation("Skip saving Test Suite because dry-run mode is enabled.");
        }

        protected virtual void SaveTestSuite()
        {
            this._testSuite.Save(this._testManagementHttpClient, this._tracer);
            // Cleared only after the wrapper's save returns, so a save that throws leaves the
            // suite dirty.
            this._isDirtyInternal = false;
            // Reads the id after saving so a newly created suite picks up the id held by the
            // wrapper after the save.
            this.Id = TestSuiteIdentifier.CreateExisting(this._testSuite.Id.Value);
        }

        /// <summary>
        /// Creates the correct instance of the TestSuiteSynchronizer according to the Kind and Type of the Test Suite
        /// </summary>
        public static TestSuiteSynchronizer Create(
            TestSuiteWrapper testSuite,
            ITestManagementHttpClient testManagementHttpClient,
            IManagedWorkItemSynchronizerManager synchronizerManager,
            AdoTestSuiteManager testSuiteManager,
            BelroDorSettings settings,
            BelroDorTracer tracer)
        {
            if (testSuite == null)
            {
                throw new ArgumentNullException(nameof(testSuite));
            }

            // A static suite gets the subclass with add and remove operations, built on the typed
            // static wrapper.
            if (testSuite.IsStaticTestSuite)
            {
                return new StaticTestSuiteSynchronizer(
                    testSuite.AssertStaticTestSuite(),
                    testManagementHttpClient,
                    synchronizerManager,
                    testSuiteManager,
                    settings,
                    tracer);
            }

            // Every other wrapper, including requirement-based suites, uses the base synchronizer,
            // which has no test case editing.
            return new TestSuiteSynchronizer(
                testSuite,
                tracer,
                synchronizerManager,
                settings,
                testManagementHttpClient,
                testSuiteManager);
        }
    }
}
