/*
 * A task whose Perform passes the command context to a stored delegate and returns that delegate's
 * result.
 */
using System;
using BelroDor.Synchronization;

namespace BelroDor.Tasks.Infrastructure
{
    public class ActionSubTask : BelroDorTaskBase
    {
        private Func<CommandContext, TaskResult> _performAction;

        public override TaskResult Perform(CommandContext context)
        {
            return _performAction(context);
        }
    }
}
