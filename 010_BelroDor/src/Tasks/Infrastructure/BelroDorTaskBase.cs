/*
 * Base for tasks that take their level from a constructor argument, or from BelroDorTaskAttribute
 * on the concrete type when no argument is given. The RunForFailedAndQuit flag comes from the
 * attribute only.
 */
using System;
using BelroDor.Synchronization;

namespace BelroDor.Tasks.Infrastructure
{
    public abstract class BelroDorTaskBase : IBelroDorTask
    {
        private int? _taskLevel;

        public abstract TaskResult Perform(CommandContext context);

        public virtual int Level
        {
            get
            {
                // Reading Level throws when neither source gave a value. The setter lets code such
                // as ParallelSubTasks overwrite the level later.
                if (_taskLevel == null) throw new NotSupportedException("Level has to be provided either as attribute or by property implementation");
                return _taskLevel.Value;
            }
            set => _taskLevel = value;
        }

        public bool RunForFailedAndQuit { get; }

        public override string ToString()
        {
            return GetType().Name;
        }

        protected BelroDorTaskBase(int? level = null)
        {
            // GetType() returns the runtime subclass, so the attribute on the derived task is
            // found even from this base constructor.
            _taskLevel = level ?? BelroDorTaskAttribute.GetTaskLevel(GetType());
            RunForFailedAndQuit = BelroDorTaskAttribute.GetRunForFailedAndQuit(GetType());
        }
    }
}
