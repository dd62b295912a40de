/*
 * Keeps the active remote scope as a registration in the dependency container, together with a
 * concurrent map of processed local test cases keyed by test case id. Because the scope lives in
 * the container, components that resolve IRemoteScope get the same instance that is set here.
 * Queries fall back to empty arrays, or to every tracked test case, when no scope is registered.
 */
using BelroDor.Configuration.Options;
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;
using BelroDor.Utils;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace BelroDor.Synchronization
{
    public class RemoteScopeManager
    {
        private BoDi.IObjectContainer _objectContainer;
        private readonly ConcurrentDictionary<TestCaseIdentifier, ProcessedLocalTestCase> _testCasesInRemoteScope;
        private readonly object _scopeSync;

        public RemoteScopeManager(BoDi.IObjectContainer _objectContainer)
        {
            this._objectContainer = _objectContainer;
            this._testCasesInRemoteScope = new ConcurrentDictionary<TestCaseIdentifier, ProcessedLocalTestCase>();
            this._scopeSync = new object();
        }

        public IRemoteScope? RemoteScope
        {
            // Resolved on each access; the result is null when nothing is registered.
            get => _objectContainer.ResolveIfRegistered<IRemoteScope>();
            set => _objectContainer.RegisterInstanceAs<IRemoteScope>(value);
        }

        public string? Description => RemoteScope?.Description;
        public bool HasRemoteScope => RemoteScope != null;

        public ManagedWorkItemSynchronizer[] GetRemainingTestCases()
        {
            // The lock serializes the null check and the call with GetRemovedTestCases; the getter
            // resolves the scope again for each of them.
            lock (_scopeSync)
            {
                if (RemoteScope != null)
                {
                    return RemoteScope.GetRemainingTestCases();
                }
            }

            return Array.Empty<ManagedWorkItemSynchronizer>();
        }

        public ManagedWorkItemSynchronizer[] GetRemovedTestCases()
        {
            lock (_scopeSync)
            {
                if (RemoteScope != null)
                {
                    return RemoteScope.GetRemovedTestCases();
                }
            }

            return Array.Empty<ManagedWorkItemSynchronizer>();
        }

        public ProcessedLocalTestCase[] GetTestCasesInScopeBasedOnRemoteScope()
        {
            if (RemoteScope == null)
            {
                return GetTestCasesInScope();
            }

            // Materialized once so the scope is not re-enumerated for each tracked test case.
            var remoteScopeTestCases = RemoteScope.GetTestCasesInScope().ToArray();
            return _testCasesInRemoteScope.Values.Where(tc => remoteScopeTestCases.Contains(tc.Id)).ToArray();
        }

        public ProcessedLocalTestCase[] GetTestCasesInScope()
        {
            // Returns a snapshot array of all tracked test cases, whether or not a remote scope is
            // set.
            return _testCasesInRemoteScope.Values.ToArray();
        }
    }
}
