/*
 * A dynamic suite of the requirement type whose creation parameters carry a requirement id given
 * at construction.
 */
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class RequirementTestSuite : DynamicTestSuite
    {
        /// <summary>
        /// Set only by the requirement-id constructor; it stays null for a suite wrapped from a
        /// fetched TestSuite.
        /// </summary>
        private int? _requirementIdForCreate;

        public RequirementTestSuite(int requirementId, ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient) 
            : base(TestSuiteType.RequirementTestSuite, testManagementHttpClient, testPlanHttpClient)
        {
            _requirementIdForCreate = requirementId;
        }

        public RequirementTestSuite(TestSuite testSuite, ITestManagementHttpClient testManagementHttpClient, ITestPlanHttpClient testPlanHttpClient, bool loadTestCaseIds) 
            : base(testSuite, testManagementHttpClient, testPlanHttpClient, loadTestCaseIds)
        {
        }

        protected override TestSuiteCreateParams GetTestSuiteCreateParams()
        {
            var createParams = base.GetTestSuiteCreateParams();
            // Needs the requirement-id constructor; otherwise the field is null and Value throws
            // InvalidOperationException.
            createParams.RequirementId = _requirementIdForCreate.Value;
            return createParams;
        }
    }
}
