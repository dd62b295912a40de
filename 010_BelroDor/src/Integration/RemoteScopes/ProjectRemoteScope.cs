/*
 * Treats every test case in the remote project as in scope. The list is whatever the integration
 * services return without a tag filter. Adding, saving and removing do nothing here and
 * IsListDirty stays false, so Update never reports a change.
 */
using System.Collections.Generic;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tracing;

namespace BelroDor.Integration.RemoteScopes
{
    public class ProjectRemoteScope : ManagedListRemoteScopeBase
    {
        readonly IRemoteConnection _remoteConnection;

        public ProjectRemoteScope(IRemoteConnection _remoteConnection, IBelroDorTracer tracer, IBelroDorSettings settings, IManagedWorkItemSynchronizerManager synchronizerManager)
            : base(tracer, settings, synchronizerManager)
        {
            this._remoteConnection = _remoteConnection;
        }

        public override string Description => "Azure DevOps Project scope";

        /// <summary>
        /// Never new, so Update never reports this scope as created.
        /// </summary>
        protected override bool IsListNew => false;
        protected override IEnumerable<TestCaseIdentifier> InitializeList()
        {
            // The null second argument is where TagRemoteScope passes its scope tag, so no tag
            // filter is applied.
            return _remoteConnection.IntegrationServices.GetTestCases(false, null);
        }

        protected override void AddTestCaseIds(IEnumerable<TestCaseIdentifier> testCaseIdentifiers)
        { }

        protected override void SaveList()
        { }

        protected override void RemoveTestCaseFromList(TestCaseIdentifier testCaseIdentifier)
        { }
    }
}
