/*
 * Disposes the remote connection held on the command context and clears it, reporting a warning
 * instead of failing when disposal throws.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using System;

namespace BelroDor.Tasks
{
    [BelroDorTask(1, RunForFailedAndQuit = true)]
    public class DisposeContextResourcesTask : BelroDorTaskBase
    {
        public override TaskResult Perform(CommandContext context)
        {
            bool success = DisposeResource(context, context.RemoteConnection, "Server disconnect");
            // Cleared whether or not Dispose succeeded.
            context.RemoteConnection = null;

            if (!success)
                return TaskResult.CompletedWithWarning;

            return TaskResult.Completed;
        }

        /// <summary>
        /// A null resource counts as success; any exception is logged verbosely with the label and
        /// swallowed, returning false.
        /// </summary>
        private bool DisposeResource(CommandContext context, IDisposable disposable, string label)
        {
            if (disposable == null)
                return true;
            try
            {
                disposable.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                context.Tracer.LogVerbose($"{label} failed.", ex);
                return false;
            }
        }
    }
}
