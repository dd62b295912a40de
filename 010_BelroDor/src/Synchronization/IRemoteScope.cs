/*
 * A remote scope tracks which test cases belong to a remote container: it is initialized, given
 * synchronizers, updated, and then reports remaining and removed test cases.
 */
using System.Collections.Generic;

namespace BelroDor.Synchronization
{
    public interface IRemoteScope
    {
        string Description { get; }
        void InitializeScope();
        void OnUpdateAdditionalFields(ManagedWorkItemSynchronizer testCaseSynchronizer);
        bool DoNotRemoveTestCase(TestCaseIdentifier testCaseId);
        void AddTestCase(ManagedWorkItemSynchronizer testCaseSynchronizer);
        /// <summary>
        /// applyRemoves controls removal; both messages come back as out parameters, and the
        /// removal callback is optional.
        /// </summary>
        bool Update(bool applyRemoves, out string updateMessage, out string hintMessage, System.Action<ManagedWorkItemSynchronizer> onRemoveTestCase = null);
        IEnumerable<TestCaseIdentifier> GetTestCasesInScope();
        ManagedWorkItemSynchronizer[] GetRemainingTestCases();
        ManagedWorkItemSynchronizer[] GetRemovedTestCases();
    }
}
