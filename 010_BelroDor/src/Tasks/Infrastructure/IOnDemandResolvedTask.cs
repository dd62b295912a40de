/*
 * A task resolved on demand, with a condition evaluated on the command context.
 */
using BoDi;
using System;
using BelroDor.Synchronization;

namespace BelroDor.Tasks.Infrastructure
{
    public interface IOnDemandResolvedTask : IBelroDorTask
    {
        public Func<CommandContext, bool> Condition { get; }
        public IBelroDorTask ResolveTask();
    }
}
