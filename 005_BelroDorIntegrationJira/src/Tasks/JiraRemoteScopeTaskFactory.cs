/*
 * Implements the remote scope task factory contract for Jira so that remote scopes are never
 * synchronized and no scope loading task is created.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.RemoteScopes;

namespace BelroDor.Integration.Jira.Tasks
{
    public class JiraRemoteScopeTaskFactory : IRemoteScopeTaskFactory
    {
        public bool ShouldSynchronizeRemoteScope(SynchronizationContext context) { return false; }
        public IBelroDorTask CreateLoadScopeTask(CommandContext context) { return null; }
    }
}
