/*
 * Creates the task that loads the remote scope for a command.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks.RemoteScopes
{
    public interface IRemoteScopeTaskFactory
    {
        IBelroDorTask CreateLoadScopeTask(CommandContext context);
    }
}
