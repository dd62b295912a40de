/*
 * Product-neutral contract that synchronization uses to read, create and save test cases and work
 * items on the connected server. OnAuthenticated receives the opened remote connection.
 */
using BelroDor.AzureDevOps.Integration.TestCaseManagement;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;
using TestCase = BelroDor.AzureDevOps.Integration.TestCaseManagement.TestCase;

namespace BelroDor.AzureDevOps.Integration
{
    public interface IIntegrationServices
    {
        void OnAuthenticated(IRemoteConnection remoteConnection);
        void SetupNewTestCase(TestCase testCase);
        /// <summary>
        /// The RelationTypes argument selects which relations are loaded with the test case.
        /// </summary>
        TestCase GetTestCase(TestCaseIdentifier testCaseIdentifier, RelationTypes relationTypes);
        TestCase SaveTestCase(TestCase testCase, string transactionComment = null);
        TestCaseChangeInfo GetTestCaseChangeInfo(TestCase testCase, IKeywordParser keywordParser);
        RelationType[] GetTestCaseRelationTypes();

        Integration.WorkItemManagement.GenericWorkItem GetWorkItem(WorkItemIdentifier workItemId);
    }
}
