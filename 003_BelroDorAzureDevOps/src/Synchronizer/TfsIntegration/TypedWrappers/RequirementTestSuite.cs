/*
 * Wraps a requirement-based test suite, which is handled like a dynamic suite except that creating
 * it also sends a requirement id. Only the constructor that takes requirementId sets that id; the
 * wrapping constructor is for suites that already exist on the server.
 */
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public class RequirementTestSuite : DynamicTestSuite
    {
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
            // Value throws InvalidOperationException when the suite came from the wrapping
            // constructor, because the field stays null there.
            createParams.RequirementId = _requirementIdForCreate.Value;
            return createParams;
        }
    }
}
