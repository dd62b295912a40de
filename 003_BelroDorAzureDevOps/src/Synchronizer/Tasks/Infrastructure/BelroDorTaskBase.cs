/*
 * Base for tasks whose level comes from their BelroDorTask attribute: the constructor reads the
 * attribute of the concrete runtime type, and Level throws NotSupportedException unless the
 * attribute exists or a subclass overrides Level.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure
{
    public abstract class BelroDorTaskBase : IBelroDorTask
    {
        private readonly int? _taskLevel;

        public abstract TaskResult Perform(SynchronizationContext context);

        public virtual int Level => _taskLevel ?? throw new NotSupportedException("Level has to be provided either as attribute or by property implementation");

        public override string ToString()
        {
            return GetType().Name;
        }

        protected BelroDorTaskBase()
        {
            _taskLevel = BelroDorTaskAttribute.GetTaskLevel(GetType());
        }
    }
}
