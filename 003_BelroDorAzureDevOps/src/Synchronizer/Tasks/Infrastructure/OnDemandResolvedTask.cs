/*
 * Stands in the task queue for a TTask that is not built yet. It keeps the constructor arguments
 * and the container, and builds the real task only in ResolveTask. Because Perform always throws,
 * the wrapper has to be resolved before it is run.
 */
using System;
using BoDi;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure
{
    public class OnDemandResolvedTask<TTask> : IOnDemandResolvedTask where TTask : IBelroDorTask
    {
        public int Level { get; }
        /// <summary>
        /// Predicate set by TaskQueue.EnqueueConditionedTask; this class never evaluates it.
        /// </summary>
        public Func<SynchronizationContext, bool> Condition { get; set; }

        private readonly object[] _args;
        private readonly IObjectContainer _container;
        private readonly BelroDorTracer _tracer;

        public OnDemandResolvedTask(object[] args, IObjectContainer container, BelroDorTracer tracer)
        {
            _args = args;
            _container = container;
            _tracer = tracer;
            var taskLevel = BelroDorTaskAttribute.GetTaskLevel(typeof(TTask));
            // Level is fixed here with no property fallback, so a TTask without the attribute
            // cannot be wrapped.
            if (taskLevel == null)
                throw new NotSupportedException("For on-demand resolved tasks, Level has to be provided as attribute");
            Level = taskLevel.Value;
        }

        public override string ToString()
        {
            return typeof(TTask).Name + ":resolver";
        }

        public TaskResult Perform(SynchronizationContext context)
        {
            throw new NotSupportedException();
        }

        public IBelroDorTask ResolveTask()
        {
            return _container.CreateWithResolvedArgs<TTask>(_args);
        }
    }
}
