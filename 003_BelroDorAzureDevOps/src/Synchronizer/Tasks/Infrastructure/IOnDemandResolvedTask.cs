/*
 * A task carrying a context predicate, Condition, and ResolveTask, which produces the concrete
 * task.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure
{
    public interface IOnDemandResolvedTask : IBelroDorTask
    {
        Func<SynchronizationContext, bool> Condition { get; }
        IBelroDorTask ResolveTask();
    }
}
