/*
 * Groups sub-tasks and hands them all to the context's ParallelTaskManager. It traces a start
 * message first when a title is set, and the manager's result becomes this task's result.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.Synchronization;
using BelroDor.Tracing;

namespace BelroDor.Tasks.Infrastructure
{
    public class ParallelSubTasks : BelroDorTaskBase
    {
        private string _title;
        private readonly List<IBelroDorTask> _subTasks;

        public override TaskResult Perform(CommandContext context)
        {
            if (!string.IsNullOrEmpty(_title)) context.Tracer.TraceTaskStartMessage(this, _title);

            // Sub-tasks deriving from BelroDorTaskBase are forced to level 5; other sub-tasks keep
            // their own level.
            foreach (var task in _subTasks.OfType<BelroDorTaskBase>())
            {
                task.Level = 5;
            }

            return context.ParallelTaskManager.RunTasks(context, _subTasks);
        }

        /// <summary>
        /// Sub-tasks added after Perform has started are not part of that run. The level overwrite
        /// applies to whatever the list holds when Perform begins.
        /// </summary>
        public void AddSubTasks(IEnumerable<IBelroDorTask> subTasks)
        {
            _subTasks.AddRange(subTasks);
        }
    }
}
