/*
 * Base wrapper over a service test suite that tracks local edits and writes them back. Initialize
 * fills the wrapper from a server suite, or sets an empty new state when none is given, and
 * records the title as the FieldTracker baseline. Save creates or updates the suite and lets the
 * subclass push its own changes through SaveInternal using the returned suite. It then calls
 * Initialize again so the baseline matches the server. Default configurations are resolved by
 * walking up the parent suites while each suite inherits them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;

using BelroDor.AzureDevOps.TfsIntegration.Services;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public abstract class TestSuiteWrapper
    {
        private readonly ITestManagementHttpClient _testManagementHttpClient;
        private readonly ITestPlanHttpClient _testPlanHttpClient;

        protected TestSuite _testSuite;
        protected FieldTracker _fieldTracker;

        /// <summary>
        /// A wrapper stays new until Save stores the suite returned by Create.
        /// </summary>
        public bool IsNew => _testSuite == null;
        public int? Id => IsNew ? null : (int?) _testSuite.Id;
        public abstract TestSuiteType SuiteType { get; }

        public string Name
        {
            get => _fieldTracker.GetOrDefault<string>(FieldRefName.WorkItemTitle);
            set => _fieldTracker.Set(FieldRefName.WorkItemTitle, value);
        }

        public string TeamProjectName { get; set; }
        public int TestPlanId { get; set; }
        public int? ParentSuiteId { get; set; }
        public int? RequirementId => _testSuite.RequirementId > 0 ? (int?)_testSuite.RequirementId : null;
        public abstract IList<int> TestCaseIds { get; }
        public abstract bool AreTestCaseIdsLoaded { get; }
        public abstract StaticTestSuite AssertStaticTestSuite();
        public abstract bool IsStaticTestSuite { get; }

        protected TestSuiteWrapper(ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient)
        {
            _testManagementHttpClient = testManagementHttpClient;
            _testPlanHttpClient = testPlanHttpClient;
            // Initialize is virtual, so a subclass override runs here, before the subclass
            // constructor body.
            Initialize(null);
        }

        protected TestSuiteWrapper(TestSuite testSuite, ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient,
            bool loadTestCaseIds)
        {
            _testManagementHttpClient = testManagementHttpClient;
            _testPlanHttpClient = testPlanHttpClient;
            Initialize(testSuite, loadTestCaseIds);
        }

        protected virtual void Initialize(TestSuite updatedTestSuite, bool loadTestCaseIds = true)
        {
            _testSuite = updatedTestSuite;

            if (IsNew)
            {
                // New suites start with an empty title; the caller must set TeamProjectName,
                // TestPlanId and ParentSuiteId before calling Save.
                _fieldTracker = new FieldTracker(new Dictionary<string, object> { {FieldRefName.WorkItemTitle, ""} });
            }
            else
            {
                TeamProjectName = _testSuite.Project.Name;
                TestPlanId = _testSuite.Plan.Id;
                ParentSuiteId = _testSuite.ParentSuite?.Id;


                _fieldTracker = new FieldTracker(new Dictionary<string, object>
                {
                    {FieldRefName.WorkItemTitle, _testSuite.Name},
                });

                // When loadTestCaseIds is false, no test case request is made, and IDs are only
                // present if LoadTestCaseIds is called later.
                if (loadTestCaseIds)
                    LoadTestCaseIds(_testManagementHttpClient);
            }
        }

        private void LoadTestCaseIds(ITestManagementHttpClient testManagementHttpClient)
        {
            var testCases = testManagementHttpClient.GetTestCases(TeamProjectName, TestPlanId, _testSuite.Id);
            // Work item IDs come back as strings and are parsed with int.Parse, which throws on a
            // non-numeric value.
            LoadTestCaseIds(testCases.Select(tc => int.Parse(tc.Workitem.Id)));
        }

        public abstract void LoadTestCaseIds(IEnumerable<int> testCaseIds);

        public void Save(ITestManagementHttpClient testManagementHttpClient)
        {
            TestSuite updatedTestSuite = IsNew ? Create() : Update();
            // SaveInternal receives the suite returned by the service, so for a new suite it sees
            // the newly assigned Id.
            SaveInternal(updatedTestSuite, testManagementHttpClient);
            // Re-initializing resets the title baseline so that a repeated Save sends nothing.
            // With the default loadTestCaseIds, it also reloads the test case IDs from the server.
            Initialize(updatedTestSuite);
        }

        protected virtual void SaveInternal(TestSuite updatedTestSuite, ITestManagementHttpClient testManagementHttpClient)
        {
        }

        private TestSuite Update()
        {
            // A rename is sent only when the tracker reports a title change; otherwise the current
            // suite is returned without a service call.
            if (_fieldTracker.GetUpdateMode(FieldRefName.WorkItemTitle) != FieldUpdateMode.None)
            {
                var updateParams = new TestSuiteUpdateParams
                {
                    Name = Name,
                };

                var testSuite = _testPlanHttpClient.UpdateTestSuite(updateParams, TeamProjectName, TestPlanId, Id.Value);
                return testSuite;
            }

            return _testSuite;
        }

        private TestSuite Create()
        {
            var createParams = GetTestSuiteCreateParams();
            return _testPlanHttpClient.CreateTestSuite(createParams, TeamProjectName, TestPlanId);
        }

        protected virtual TestSuiteCreateParams GetTestSuiteCreateParams()
        {
            // Creating a suite requires a parent; CreateStaticTestSuite in WorkItemFinder sets
            // one.
            if (!ParentSuiteId.HasValue)
                throw new BelroDorException("Parent suite id must be specified for new test suites");

            return new TestSuiteCreateParams
            {
                Name = Name,
                ParentSuite = new TestSuiteReference { Id = ParentSuiteId.Value },
                SuiteType = SuiteType
            };
        }

        public TestConfigurationReference[] GetAssignedConfigurations(IBelroDorTracer tracer)
        {
            return GetAssignedConfigurations(_testSuite, tracer);
        }

        private TestConfigurationReference[] GetAssignedConfigurations(TestSuite testSuite, IBelroDorTracer tracer)
        {
            if (testSuite == null)
            {
                return new TestConfigurationReference[0];
            }

            // A suite that inherits takes its parent's configurations, and the recursion continues
            // until it reaches a suite that does not inherit or has no parent. If loading the
            // parent fails, the error is logged at verbose level and this suite's own
            // DefaultConfigurations are used instead.
            if (testSuite.InheritDefaultConfigurations == true && testSuite.ParentSuite != null)
            {
                try
                {
                    var parentSuite = _testPlanHttpClient.GetTestSuiteById(TeamProjectName, TestPlanId, testSuite.ParentSuite.Id);
                    return GetAssignedConfigurations(parentSuite, tracer);
                }
                catch (Exception ex)
                {
                    tracer.LogVerbose($"Unable to load parent suite #{testSuite.ParentSuite.Id}.", ex);
                    /* ignore exception and try list configs below */
                }
            }

            // A null configuration list yields an empty array, just as a null suite does above.
            if (testSuite.DefaultConfigurations == null)
            {
                return new TestConfigurationReference[0];
            }

            return testSuite.DefaultConfigurations.ToArray();
        }
    }
}
