/*
 * Represents a TTask in a queue before the task itself is built. It keeps the constructor
 * arguments and the container, and builds the real task only when ResolveTask is called. Level and
 * RunForFailedAndQuit are read from TTask's attribute, so the queue can order and inspect this
 * wrapper before the task exists.
 */
using System;
using BoDi;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.Infrastructure
{
    public class OnDemandResolvedTask<TTask> : IOnDemandResolvedTask where TTask : IBelroDorTask
    {
        private readonly object[] _args;
        private readonly IObjectContainer _container;
        private readonly BelroDorTracer _tracer;

        public int Level { get; }

        public bool RunForFailedAndQuit { get; }

        /// <summary>
        /// TaskQueue sets this for conditioned tasks. Nothing in this class evaluates it.
        /// </summary>
        public Func<CommandContext, bool> Condition { get; set; }

        public OnDemandResolvedTask(object[] args, IObjectContainer container, BelroDorTracer tracer)
        {
            _args = args;
            _container = container;
            _tracer = tracer;
            // TTask must carry BelroDorTaskAttribute with a level, otherwise construction fails at
            // once.
            var level = BelroDorTaskAttribute.GetTaskLevel(typeof(TTask));
            // A type without the attribute fails here at construction, not later when the wrapper
            // is dequeued.
            if (level == null)
                throw new NotSupportedException(
                    "For on-demand resolved tasks, Level has to be provided as attribute");
            Level = level.Value;
            RunForFailedAndQuit = BelroDorTaskAttribute.GetRunForFailedAndQuit(typeof(TTask));
        }

        public override string ToString()
        {
            return typeof(TTask).Name + ":resolver";
        }

        public TaskResult Perform(CommandContext context)
        {
            // Always throws, so a runner has to call ResolveTask and run the returned task
            // instead.
            throw new NotSupportedException();
        }

        public IBelroDorTask ResolveTask()
        {
            // Each call asks the container again with the stored arguments. No instance is cached
            // here.
            var result = _container.CreateWithResolvedArgs<TTask>(_args);
            return result;
        }
    }
}
