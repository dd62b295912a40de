/*
 * Represents a non-static test suite whose test case ids are held as a plain list, filled either
 * by the base class when it loads from the server or by a caller through LoadTestCaseIds. The
 * suite type is given directly for a new suite or copied from the fetched suite, and the base
 * class uses it when building create parameters. Asking it for a static suite always throws.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public class DynamicTestSuite : TestSuiteWrapper
    {
        private List<int> _testCaseIds;

        public override IList<int> TestCaseIds => _testCaseIds;

        /// <summary>
        /// Stays false until LoadTestCaseIds has run; until then TestCaseIds returns null.
        /// </summary>
        public override bool AreTestCaseIdsLoaded => _testCaseIds != null;
        public override bool IsStaticTestSuite => false;
        public override TestSuiteType SuiteType { get; }

        public DynamicTestSuite(TestSuiteType testSuiteType, ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient)
            : base(testManagementHttpClient, testPlanHttpClient)
        {
            this.SuiteType = testSuiteType;
        }

        public DynamicTestSuite(TestSuite testSuite, ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient, bool loadTestCaseIds)
            : base(testSuite, testManagementHttpClient, testPlanHttpClient, loadTestCaseIds)
        {
            this.SuiteType = testSuite.SuiteType;
        }


        public override StaticTestSuite AssertStaticTestSuite()
        {
            throw new BelroDorException("The test suite is not a static test suite");
        }

        public override void LoadTestCaseIds(IEnumerable<int> testCaseIds)
        {
            // Copying into a new list enumerates the sequence here, so the base class's lazy
            // int.Parse over fetched test cases runs at this point.
            _testCaseIds = new List<int>(testCaseIds);
        }
    }
}
