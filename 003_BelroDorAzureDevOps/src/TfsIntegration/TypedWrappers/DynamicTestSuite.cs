/*
 * Wraps a test suite that reports itself as non-static, holding its suite type and an in-memory
 * list of test case ids that is filled only on request.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.TfsIntegration.Services;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class DynamicTestSuite : TestSuiteWrapper
    {
        /// <summary>
        /// Stays null until LoadTestCaseIds runs; AreTestCaseIdsLoaded reports this, and
        /// TestCaseIds returns null before then.
        /// </summary>
        private List<int> _testCaseIds;

        public override IList<int> TestCaseIds => _testCaseIds;

        public override bool AreTestCaseIdsLoaded => _testCaseIds != null;

        public override bool IsStaticTestSuite => false;

        public override TestSuiteType SuiteType { get; }

        /// <summary>
        /// Takes the suite type directly, with no fetched TestSuite; RequirementTestSuite builds
        /// through this constructor.
        /// </summary>
        public DynamicTestSuite(TestSuiteType testSuiteType, ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient) : base(testManagementHttpClient, testPlanHttpClient)
        {
            SuiteType = testSuiteType;
        }

        /// <summary>
        /// Reads the type from the fetched suite; loadTestCaseIds is handed on to the base
        /// constructor.
        /// </summary>
        public DynamicTestSuite(TestSuite testSuite, ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient, bool loadTestCaseIds) : base(testSuite, testManagementHttpClient, testPlanHttpClient, loadTestCaseIds)
        {
            SuiteType = testSuite.SuiteType;
        }

        /// <summary>
        /// Always throws, so code that needs static-suite operations fails at once on this type.
        /// </summary>
        public override StaticTestSuite AssertStaticTestSuite()
        {
            throw new BelroDorException("The test suite is not a static test suite");
        }

        public override void LoadTestCaseIds(IEnumerable<int> testCaseIds)
        {
            // Copies the sequence into a new list, replacing any earlier list instead of merging
            // with it.
            _testCaseIds = new List<int>(testCaseIds);
        }
    }
}
