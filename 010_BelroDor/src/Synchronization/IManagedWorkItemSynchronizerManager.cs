/*
 * Hands out synchronizers: open a test case by identifier, open any work item by id and type, or
 * create a new one.
 */
using BelroDor.Integration.TestCaseManagement;

namespace BelroDor.Synchronization
{
    public interface IManagedWorkItemSynchronizerManager
    {
        ManagedWorkItemType GetTestCaseWorkItemType();
        ManagedWorkItemSynchronizer OpenTestCase(TestCaseIdentifier testCaseId);
        /// <summary>
        /// Unlike OpenTestCase, Open and Create take a default relation type.
        /// </summary>
        ManagedWorkItemSynchronizer Open(ManagedWorkItemIdentifier id, ManagedWorkItemType workItemType, RelationType defaultRelationType);
        ManagedWorkItemSynchronizer Create(ManagedWorkItemType workItemType, RelationType defaultRelationType);
    }
}
