/*
 * Wraps a requirement-based test suite, a dynamic suite tied to one requirement. One constructor
 * prepares a new suite and remembers the requirement id; the other wraps an existing remote suite.
 * Creation parameters are built by the base class and then given the requirement id.
 */
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.TestPlans.TypedWrappers
{
    public class RequirementTestSuite : DynamicTestSuite
    {
        /// <summary>
        /// Set only by the constructor for new suites; null for a suite wrapped from the server.
        /// </summary>
        private readonly int? _requirementIdForCreate;

        public RequirementTestSuite(
            int requirementId,
            ITestManagementHttpClient testManagementHttpClient,
            ITestPlanHttpClient testPlanHttpClient,
            AdoTestSuiteManager adoTestSuiteManager) : base(TestSuiteType.RequirementTestSuite, testManagementHttpClient, testPlanHttpClient, adoTestSuiteManager)
        {
            this._requirementIdForCreate = requirementId;
        }

        public RequirementTestSuite(
            TestSuite testSuite,
            ITestManagementHttpClient testManagementHttpClient,
            ITestPlanHttpClient testPlanHttpClient,
            AdoTestSuiteManager adoTestSuiteManager,
            bool loadTestCaseIds) : base(testSuite, testManagementHttpClient, testPlanHttpClient, adoTestSuiteManager, loadTestCaseIds)
        {
        }

        protected override TestSuiteCreateParams GetTestSuiteCreateParams()
        {
            var result = base.GetTestSuiteCreateParams();
            // Value throws InvalidOperationException when the field is null, so this path relies
            // on the requirement-id constructor.
            result.RequirementId = this._requirementIdForCreate.Value;
            return result;
        }
    }
}
