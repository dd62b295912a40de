/*
 * Base wrapper for a test plan suite that either exists on the server or is still to be created.
 * The suite name goes through a FieldTracker so Save can tell whether it changed, while subclasses
 * decide how test case ids are held and may add work in SaveInternal. Save creates the suite under
 * ParentSuiteId when it is new, or renames it only when the title was updated. It then runs
 * SaveInternal and reinitializes from the returned suite, which reloads its test case ids.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public abstract class TestSuiteWrapper
    {
        private readonly ITestManagementHttpClient _testManagementHttpClient;
        private readonly ITestPlanHttpClient _testPlanHttpClient;
        protected Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi.TestSuite _testSuite;
        protected FieldTracker _fieldTracker;

        /// <summary>
        /// A null wrapped suite is the only marker of a new suite; the first constructor sets it
        /// through Initialize(null).
        /// </summary>
        public bool IsNew => _testSuite == null;
        public int? Id => IsNew ? null : (int?)_testSuite.Id;
        public string Name { get { return _fieldTracker.GetOrDefault<string>("System.Title", null); } set { _fieldTracker.Set("System.Title", value); } }

        public string TeamProjectName { get; set; }
        public int TestPlanId { get; set; }
        public int? ParentSuiteId { get; set; }
        /// <summary>
        /// A RequirementId of zero or less is reported as null.
        /// </summary>
        public int? RequirementId => _testSuite.RequirementId > 0 ? _testSuite.RequirementId : (int?)null;

        public abstract TestSuiteType SuiteType { get; }
        public abstract IList<int> TestCaseIds { get; }
        public abstract bool AreTestCaseIdsLoaded { get; }

        public abstract StaticTestSuite AssertStaticTestSuite();
        public abstract bool IsStaticTestSuite { get; }

        /// <summary>
        /// For a new suite, callers set TeamProjectName, TestPlanId and ParentSuiteId before Save,
        /// because Create reads them.
        /// </summary>
        protected TestSuiteWrapper(ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient)
        {
            _testManagementHttpClient = testManagementHttpClient;
            _testPlanHttpClient = testPlanHttpClient;
            Initialize(null);
        }

        protected TestSuiteWrapper(TestSuite testSuite, ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient, bool loadTestCaseIds)
        {
            _testManagementHttpClient = testManagementHttpClient;
            _testPlanHttpClient = testPlanHttpClient;
            Initialize(testSuite, loadTestCaseIds);
        }

        /// <summary>
        /// This is called from the constructors, so a subclass override runs before the subclass
        /// constructor body. Every call rebuilds the title tracker from the suite, which drops
        /// earlier unsaved name edits.
        /// </summary>
        protected virtual void Initialize(TestSuite updatedTestSuite, bool loadTestCaseIds = true)
        {
            _testSuite = updatedTestSuite;

            // A new suite starts with an empty title.
            if (IsNew)
            {
                _fieldTracker = new FieldTracker(new Dictionary<string, object>
                {
                    {"System.Title", ""}
                });
            }
            else
            {
                TeamProjectName = _testSuite.Project.Name;
                TestPlanId = _testSuite.Plan.Id;
                // A suite with no ParentSuite gets a null ParentSuiteId.
                ParentSuiteId = _testSuite.ParentSuite?.Id;

                _fieldTracker = new FieldTracker(new Dictionary<string, object>
                {
                    {"System.Title", _testSuite.Name}
                });

                // When false, test case ids are left for a caller to supply through the public
                // LoadTestCaseIds.
                if (loadTestCaseIds)
                    LoadTestCaseIds(_testManagementHttpClient);
            }
        }


        private void LoadTestCaseIds(ITestManagementHttpClient testManagementHttpClient)
        {
            var suiteTestCases = testManagementHttpClient.GetTestCases(TeamProjectName, TestPlanId, _testSuite.Id);
            // Work item ids arrive as strings; int.Parse throws on a non-numeric one when the
            // sequence is enumerated.
            LoadTestCaseIds(suiteTestCases.Select(tc => int.Parse(tc.Workitem.Id)));
        }

        public abstract void LoadTestCaseIds(IEnumerable<int> testCaseIds);


        public void Save(ITestManagementHttpClient testManagementHttpClient)
        {
            var updatedTestSuite = IsNew ? Create() : Update();
            SaveInternal(updatedTestSuite, testManagementHttpClient);
            // Initialize runs with loadTestCaseIds defaulting to true, so every save, including a
            // create, refetches the suite's test cases.
            Initialize(updatedTestSuite);
        }

        protected virtual void SaveInternal(TestSuite updatedTestSuite, ITestManagementHttpClient testManagementHttpClient)
        {
        }

        private TestSuite Update()
        {
            // A server update is made only when the title changed; otherwise the current suite is
            // returned and no request is made.
            if (_fieldTracker.GetUpdateMode("System.Title") == FieldUpdateMode.Updated)
            {
                var updateParams = new TestSuiteUpdateParams()
                {
                    Name = Name,
                };
                return _testPlanHttpClient.UpdateTestSuite(updateParams, TeamProjectName, TestPlanId, Id.Value);
            }
            return _testSuite;
        }

        private TestSuite Create()
        {
            var testSuiteCreateParams = GetTestSuiteCreateParams();
            return _testPlanHttpClient.CreateTestSuite(testSuiteCreateParams, TeamProjectName, TestPlanId);
        }

        protected virtual TestSuiteCreateParams GetTestSuiteCreateParams()
        {
            // A new suite is created as a child of this parent, so it must be known before the
            // create request.
            if (!ParentSuiteId.HasValue)
                throw new BelroDorException("Parent suite id must be specified for new test suites");

            var testSuiteCreateParams = new TestSuiteCreateParams
            {
                SuiteType = SuiteType,
                Name = Name,
                ParentSuite = new TestSuiteReference()
                {
                    Id = ParentSuiteId.Value,
                }
            };
            return testSuiteCreateParams;
        }
    }
}
