using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using CoreTestPlanIdentifier = BelroDor.Synchronization.TestPlanIdentifier;

namespace BelroDor.Integration.AzureDevOps.TestPlans.TypedWrappers
{
    /// <summary>
    /// Base test suite wrapper
    /// </summary>
    public abstract class TestSuiteWrapper
    {
        /// <summary>
        /// Test management HTTP client
        /// </summary>
        private readonly ITestManagementHttpClient _testManagementHttpClient;

        /// <summary>
        /// Test plan HTTP client
        /// </summary>
        private readonly ITestPlanHttpClient _testPlanHttpClient;

        /// <summary>
        /// ADO test suite manager
        /// </summary>
        private readonly AdoTestSuiteManager _adoTestSuiteManager;

        /// <summary>
        /// Test suite
        /// </summary>
        protected TestSuite _testSuite;

        /// <summary>
        /// Field tracker
        /// </summary>
        protected FieldTracker _fieldTracker;

        /// <summary>
        /// Type of the test suite
        /// </summary>
        public abstract TestSuiteType SuiteType { get; }

        /// <summary>
        /// Test cases included in the test suite
        /// </summary>
        public abstract IList<int> TestCaseIds { get; }

        /// <summary>
        /// Determines whether the test cases have been loaded
        /// </summary>
        public abstract bool AreTestCaseIdsLoaded { get; }

        /// <summary>
        /// Returns this wrapper as a static test suite; each subclass decides what happens when it
        /// is not one.
        /// </summary>
        public abstract StaticTestSuite AssertStaticTestSuite();

        public abstract bool IsStaticTestSuite { get; }

        /// <summary>
        /// Loads the test case IDs
        /// </summary>
        /// <param name="testCaseIds">Test case IDs to process</param>
        public abstract void LoadTestCaseIds(IEnumerable<int> testCaseIds);

        /// <summary>
        /// Determines whether the test suite is a new test suite which doesn't exist on the remote server
        /// </summary>
        public bool IsNew => _testSuite == null;

        /// <summary>
        /// Gets the integer identifier of the test suite
        /// </summary>
        public int? Id => IsNew ? (int?)null : _testSuite.Id;

        /// <summary>
        /// Name of the test suite
        /// </summary>
        public string Name
        {
            // A new suite starts with an empty title, so this returns "" rather than null until a
            // name is set.
            get => _fieldTracker.GetOrDefault("System.Title", (string)null);
            set => _fieldTracker.Set("System.Title", value);
        }

        /// <summary>
        /// Remote project name
        /// </summary>
        public string RemoteProjectName { get; set; }

        /// <summary>
        /// Remote test plan ID
        /// </summary>
        public int TestPlanId { get; set; }

        /// <summary>
        /// Test plan identifier
        /// </summary>
        public CoreTestPlanIdentifier TestPlanIdentifier => CoreTestPlanIdentifier.CreateExisting(TestPlanId);

        /// <summary>
        /// Identifier of the parent test suite
        /// </summary>
        public int? ParentSuiteId { get; set; }

        /// <summary>
        /// Function ensuring the parent test suite id
        /// </summary>
        public Func<int> EnsureParentSuiteId { get; set; }

        /// <summary>
        /// Gets the associated requirement ID
        /// </summary>
        public int? RequirementId => _testSuite.RequirementId <= 0 ? (int?)null : _testSuite.RequirementId;

        /// <summary>
        /// Constructs the test suite wrapper
        /// </summary>
        /// <param name="testManagementHttpClient">Test management HTTP client</param>
        /// <param name="testPlanHttpClient">Test plan HTTP client</param>
        /// <param name="adoTestSuiteManager">ADO test suite manager</param>
        protected TestSuiteWrapper(
            ITestManagementHttpClient testManagementHttpClient,
            ITestPlanHttpClient testPlanHttpClient,
            AdoTestSuiteManager adoTestSuiteManager)
        {
            _testManagementHttpClient = testManagementHttpClient;
            _testPlanHttpClient = testPlanHttpClient;
            _adoTestSuiteManager = adoTestSuiteManager;

            // No remote suite exists yet, so the field tracker is seeded with an empty title and
            // IsNew stays true until Save succeeds.
            Initialize(updatedTestSuite: null);
        }

        /// <summary>
        /// Constructs the test suite wrapper
        /// </summary>
        /// <param name="testSuite">Test suite</param>
        /// <param name="testManagementHttpClient">Test management HTTP client</param>
        /// <param name="testPlanHttpClient">Test plan HTTP client</param>
        /// <param name="adoTestSuiteManager">ADO test suite manager</param>
        /// <param name="loadTestCaseIds">Indicates whether to load the test case IDs</param>
        protected TestSuiteWrapper(
            TestSuite testSuite,
            ITestManagementHttpClient testManagementHttpClient,
            ITestPlanHttpClient testPlanHttpClient,
            AdoTestSuiteManager adoTestSuiteManager,
            bool loadTestCaseIds)
        {
            _testManagementHttpClient = testManagementHttpClient;
            _testPlanHttpClient = testPlanHttpClient;
            _adoTestSuiteManager = adoTestSuiteManager;

            // The wrapped suite's project, plan and parent are copied into the settable
            // properties, so the wrapper can be used without reaching into the remote object.
            Initialize(testSuite, loadTestCaseIds);
        }

        /// <summary>
        /// Initializes the wrapper
        /// </summary>
        /// <param name="updatedTestSuite">Updated test suite</param>
        /// <param name="loadTestCaseIds">Whether to reload test case IDs</param>
        protected virtual void Initialize(TestSuite updatedTestSuite, bool loadTestCaseIds = true)
        {
            // Setting the suite first matters because IsNew, and every branch below, reads it.
            _testSuite = updatedTestSuite;

            if (IsNew)
            {
                // The tracker is rebuilt on every initialization, so after a save it starts from
                // the saved state and reports no pending changes.
                _fieldTracker = new FieldTracker(new Dictionary<string, object>
                {
                    ["System.Title"] = ""
                });
            }
            else
            {
                RemoteProjectName = _testSuite.Project.Name;
                TestPlanId = _testSuite.Plan.Id;
                // A root suite has no parent, so ParentSuiteId is null here.
                ParentSuiteId = _testSuite.ParentSuite?.Id;

                _fieldTracker = new FieldTracker(new Dictionary<string, object>
                {
                    ["System.Title"] = _testSuite.Name
                });

                if (loadTestCaseIds)
                {
                    // Loading calls the server, so callers that only need metadata can pass false
                    // and rely on EnsureTestCaseIdsLoaded later.
                    LoadTestCaseIds();
                }
            }
        }

        /// <summary>
        /// Ensures that the test cases are loaded
        /// </summary>
        public void EnsureTestCaseIdsLoaded()
        {
            // Double-checked lock: the outer check avoids locking once loaded, and the inner check
            // stops two threads from both calling the server.
            if (!AreTestCaseIdsLoaded)
            {
                lock (this)
                {
                    if (!AreTestCaseIdsLoaded)
                    {
                        LoadTestCaseIds();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the test case ids
        /// </summary>
        private void LoadTestCaseIds()
        {
            // Only valid for an existing suite; _testSuite.Id would throw on a new wrapper.
            var testCases = _testManagementHttpClient.GetTestCases(RemoteProjectName, TestPlanId, _testSuite.Id);

            // Work item IDs come back as strings; a non-numeric ID makes int.Parse throw.
            LoadTestCaseIds(testCases.Select(tc => int.Parse(tc.Workitem.Id)));
        }

        /// <summary>
        /// Saves the test suite to the remote server
        /// </summary>
        /// <param name="testManagementHttpClient">Test management HTTP client</param>
        /// <param name="tracer">Tracer</param>
        public void Save(
            ITestManagementHttpClient testManagementHttpClient,
            IBelroDorTracer tracer = null)
        {
            try
            {
                // Captured before saving because Initialize replaces _testSuite and IsNew becomes
                // false afterwards.
                bool isNew = IsNew;

                var updatedTestSuite = isNew ? Create(tracer) : Update(tracer);

                // Subclass hook runs before Initialize, so it still sees the pre-save tracker
                // state next to the server's returned suite.
                SaveInternal(updatedTestSuite, testManagementHttpClient);

                // Without the default argument this reloads test case IDs from the server after
                // every save.
                Initialize(updatedTestSuite);

                if (isNew)
                {
                    // Only newly created suites are added to the cache; existing ones are expected
                    // to be there already.
                    _adoTestSuiteManager.AddTestSuiteToCache(this);
                }
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is Microsoft.VisualStudio.Services.Common.VssException))
            {
                // Only aggregate failures holding a service exception are wrapped; any other
                // exception passes through unchanged.
                throw new BelroDorIntegrationException(
                    ErrorCode.TC_123_Failed_to_save_test_case, ex);
            }
        }

        /// <summary>
        /// Saves the additional changes of the test suite to the server
        /// </summary>
        /// <param name="updatedTestSuite">Updated test suite</param>
        /// <param name="testManagementHttpClient"></param>
        protected virtual void SaveInternal(TestSuite updatedTestSuite, ITestManagementHttpClient testManagementHttpClient)
        {
            // Do nothing by default
        }

        /// <summary>
        /// Update test suite on the remote server
        /// </summary>
        /// <param name="tracer">Tracer</param>
        private TestSuite Update(IBelroDorTracer tracer)
        {
            var updateMode = _fieldTracker.GetUpdateMode("System.Title");

            // Only a changed title counts as an update; with no change no request is sent and the
            // current suite is returned.
            bool nameUpdated = updateMode != FieldUpdateMode.DoNotUpdate;

            if (nameUpdated)
            {
                var updateParameters = new TestSuiteUpdateParams
                {
                    Name = Name
                };
                tracer?.LogDiag("TestSuiteCache", $"ADO:UpdateTestSuite(plan:{TestPlanId},id:{Id})");
                // Id is non-null here because Update is only called for suites that are not new.
                return _testPlanHttpClient.UpdateTestSuite(updateParameters, RemoteProjectName, TestPlanId, Id.Value);
            }
            return _testSuite;
        }

        /// <summary>
        /// Creates test suite on the remote server
        /// </summary>
        /// <param name="tracer">Tracer</param>
        private TestSuite Create(IBelroDorTracer tracer)
        {
            var createParameters = GetTestSuiteCreateParams();
            tracer?.LogDiag("TestSuiteCache", $"ADO:CreateTestSuite(plan:{TestPlanId},parent:{ParentSuiteId})");
            return _testPlanHttpClient.CreateTestSuite(createParameters, RemoteProjectName, TestPlanId);
        }

        /// <summary>
        /// Gets the test suite creation parameters
        /// </summary>
        protected virtual TestSuiteCreateParams GetTestSuiteCreateParams()
        {
            if (EnsureParentSuiteId != null)
            {
                // The parent is resolved lazily, at creation time, and only once; clearing the
                // delegate keeps a later call from creating the parent again.
                ParentSuiteId = EnsureParentSuiteId();
                EnsureParentSuiteId = null;
            }
            if (ParentSuiteId == null)
            {
                // A new suite cannot be placed without a parent, so a missing ID fails before any
                // request.
                throw new BelroDorException(ErrorCode.TN_102_Missing_parent_test_suite_id, "Parent suite id must be specified for new test suites");
            }
            var createParameters = new TestSuiteCreateParams
            {
                SuiteType = SuiteType,
                Name = Name,
                ParentSuite = new TestSuiteReference
                {
                    Id = ParentSuiteId.Value
                }
            };
            return createParameters;
        }

        /// <summary>
        /// Gets assigned configurations
        /// </summary>
        /// <param name="tracer">Tracer</param>
        public TestConfigurationReference[] GetAssignedConfigurations(IBelroDorTracer tracer)
        {
            return GetAssignedConfigurations(_testSuite, tracer);
        }

        /// <summary>
        /// Gets assigned configurations
        /// </summary>
        /// <param name="testSuite">Test suite</param>
        /// <param name="tracer">Tracer</param>
        private TestConfigurationReference[] GetAssignedConfigurations(TestSuite testSuite, IBelroDorTracer tracer)
        {
            // A new suite has no remote state and therefore no configurations.
            if (testSuite == null)
            {
                return Array.Empty<TestConfigurationReference>();
            }

            // Inheritance is followed recursively up the parent chain until a suite that does not
            // inherit, or whose parent cannot be loaded; then its own defaults are used.
            if ((testSuite.InheritDefaultConfigurations ?? false) && testSuite.ParentSuite != null)
            {
                var parentTestSuite = _adoTestSuiteManager.FindTestSuiteByIdInPlan(testSuite.ParentSuite.Id, CoreTestPlanIdentifier.CreateExisting(TestPlanId), false, false);
                if (parentTestSuite == null)
                {
                    // tracer is used without a null check here, unlike the save path.
                    tracer.LogVerbose($"Unable to load parent suite #{testSuite.ParentSuite.Id}.");
                }
                else
                {
                    // Returns the parent's configurations, not this suite's own list.
                    return GetAssignedConfigurations(parentTestSuite._testSuite, tracer);
                }
            }

            return testSuite.DefaultConfigurations == null
                ? Array.Empty<TestConfigurationReference>()
                : testSuite.DefaultConfigurations.ToArray();
        }
    }
}
