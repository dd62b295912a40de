/*
 * Base for tasks whose level and quit flag come from the attribute on the concrete class; both are
 * read once, in the constructor, using the runtime type.
 */
using System;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks.Infrastructure
{
    public abstract class BelroDorTaskBase : IBelroDorTask
    {
        public abstract TaskResult Perform(SynchronizationContext context);

        private readonly int? _taskLevel;

        /// <summary>
        /// Throws only when read, so a subclass without the attribute must override this property
        /// to supply a level.
        /// </summary>
        public virtual int Level => _taskLevel ?? throw new NotSupportedException("Level has to be provided either as attribute or by property implementation");

        public bool RunForFailedAndQuit { get; }

        public override string ToString() => GetType().Name;

        protected BelroDorTaskBase()
        {
            _taskLevel = BelroDorTaskAttribute.GetTaskLevel(GetType());
            RunForFailedAndQuit = BelroDorTaskAttribute.GetRunForFailedAndQuit(GetType());
        }
    }
}
