/*
 * Wraps a test suite whose test case list is not kept explicitly. It is either a suite to create
 * with a given suite type, or an existing remote suite whose type is copied from it. Its test case
 * ids are a plain list with no change tracking, and asking for it as a static suite always throws.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.TestPlans.TypedWrappers
{
    public class DynamicTestSuite : TestSuiteWrapper
    {
        private List<int> _testCaseIds;

        public override IList<int> TestCaseIds => this._testCaseIds;
        /// <summary>
        /// Loaded means LoadTestCaseIds has run; until then TestCaseIds is null.
        /// </summary>
        public override bool AreTestCaseIdsLoaded => this._testCaseIds != null;
        public override bool IsStaticTestSuite => false;
        public override TestSuiteType SuiteType { get; }

        public DynamicTestSuite(
            TestSuiteType testSuiteType,
            ITestManagementHttpClient testManagementHttpClient,
            ITestPlanHttpClient testPlanHttpClient,
            AdoTestSuiteManager adoTestSuiteManager) : base(testManagementHttpClient, testPlanHttpClient, adoTestSuiteManager)
        {
            this.SuiteType = testSuiteType;
        }

        public DynamicTestSuite(
            TestSuite testSuite,
            ITestManagementHttpClient testManagementHttpClient,
            ITestPlanHttpClient testPlanHttpClient,
            AdoTestSuiteManager adoTestSuiteManager,
            bool loadTestCaseIds) : base(testSuite, testManagementHttpClient, testPlanHttpClient, adoTestSuiteManager, loadTestCaseIds)
        {
            this.SuiteType = testSuite.SuiteType;
        }

        public override StaticTestSuite AssertStaticTestSuite()
        {
            // Callers that need to add or remove test cases get this exception instead of an
            // invalid cast.
            throw new BelroDorException(
                    ErrorCode.AreaPathIsEmpty,
                    "The test suite is not a static test suite");
        }

        public override void LoadTestCaseIds(IEnumerable<int> testCaseIds)
        {
            // Copies the ids into a new list, replacing any earlier set.
            this._testCaseIds = new List<int>(testCaseIds);
        }
    }
}
