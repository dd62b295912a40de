/*
 * A task that stands for another task, obtained through ResolveTask, with a Condition checked
 * against the synchronization context.
 */
using BelroDor.AzureDevOps.Synchronization;
using System;

namespace BelroDor.AzureDevOps.Tasks.Infrastructure
{
    public interface IOnDemandResolvedTask : IBelroDorTask
    {
        Func<SynchronizationContext, bool> Condition { get; }

        IBelroDorTask ResolveTask();
    }
}
