/*
 * Abstracts a remote work item service: it is handed the authenticated connection, then lists test
 * cases, initializes, loads and saves managed work items, reads change info, and answers
 * relation-type and field queries.
 */
using System.Collections.Generic;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Integration.WorkItemManagement;
using BelroDor.Parsing;
using BelroDor.Synchronization;

namespace BelroDor.Integration
{
    public interface IIntegrationServices
    {
        void OnAuthenticated(IRemoteConnection remoteConnection);
        
        ManagedWorkItemType GetTestCaseWorkItemType();
        /// <summary>
        /// By default deleted test cases are left out and no tag filter is applied.
        /// </summary>
        IEnumerable<TestCaseIdentifier> GetTestCases(bool includeDeleted = false, string tagFilter = null);
        ManagedWorkItem InitializeNewManagedWorkItem(ManagedWorkItemType workItemType);
        ManagedWorkItem GetManagedWorkItem(ManagedWorkItemIdentifier id, ManagedWorkItemType workItemType);
        /// <summary>
        /// The transaction comment is optional and defaults to null.
        /// </summary>
        ManagedWorkItem SaveManagedWorkItem(ManagedWorkItem workItem, string transactionComment = null);
        ManagedWorkItemChangeInfo GetManagedWorkItemChangeInfo(ManagedWorkItem workItem, IKeywordParser keywordParser);
        RelationType[] GetRelationTypes();
        string GetTestsRelationName();
        string GetRelatedRelationName();
        FieldInformation QueryFieldInformation(string fieldIdOrName);
        
        GenericWorkItem GetWorkItem(WorkItemIdentifier workItemId);
    }
}
