/*
 * Stands in the queue for a task type that is built only when needed. It holds the constructor
 * arguments and container, and exposes the level and quit flag read from the attribute of that
 * type. ResolveTask builds the real task through the container with the stored arguments, and
 * Condition carries an optional predicate on the context.
 */
using System;
using BoDi;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.Infrastructure
{
    public class OnDemandResolvedTask<TTask> : IOnDemandResolvedTask
        where TTask : IBelroDorTask
    {
        private readonly object[] _args;
        private readonly IObjectContainer _container;
        private readonly BelroDorTracer _tracer;

        public int Level { get; }

        public bool RunForFailedAndQuit { get; }

        public Func<SynchronizationContext, bool> Condition { get; set; }

        public OnDemandResolvedTask(object[] args, IObjectContainer container, BelroDorTracer tracer)
        {
            _args = args;
            _container = container;
            _tracer = tracer;
            // Unlike the base class, no property override can supply the level here, so a type
            // without the attribute fails when the wrapper is constructed.
            Level = BelroDorTaskAttribute.GetTaskLevel(typeof (TTask)) ??
                    throw new NotSupportedException("For on-demand resolved tasks, Level has to be provided as attribute");
            RunForFailedAndQuit = BelroDorTaskAttribute.GetRunForFailedAndQuit(typeof (TTask));
        }
        
        public override string ToString() => typeof(TTask).Name + ":resolver";

        public TaskResult Perform(SynchronizationContext context)
        {
            // Running the wrapper itself throws; the task returned by ResolveTask is the one to
            // perform.
            throw new NotSupportedException();
        }

        public IBelroDorTask ResolveTask()
        {
            return _container.CreateWithResolvedArgs<TTask>(_args);
        }
    }
}
