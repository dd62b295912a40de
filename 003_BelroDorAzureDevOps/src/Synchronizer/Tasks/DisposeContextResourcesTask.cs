/*
 * Disposes the server connector and then the feature file generator held on the context, clearing
 * both references whether or not disposal succeeded. A failed disposal is logged at debug level
 * and turns the result into CompletedWithWarning.
 */
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using System;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(level: 1)]
    public class DisposeContextResourcesTask : BelroDorTaskBase
    {
        public override TaskResult Perform(SynchronizationContext context)
        {
            bool success = DisposeResource(context, context.TfsConnector, "Server disconnect");
            context.TfsConnector = null;

            // Short-circuit: after the connector fails, the generator's Dispose is not called,
            // though its reference is still cleared.
            success = success && DisposeResource(context, context.FeatureFileGenerator, "Dispose feature file generator");
            context.FeatureFileGenerator = null;

            if (!success)
                return TaskResult.CompletedWithWarning;

            return TaskResult.Completed;
        }

        private bool DisposeResource(SynchronizationContext context, IDisposable disposable, string label)
        {
            // A missing resource counts as success.
            if (disposable == null)
                return true;

            try
            {
                disposable.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                context.Tracer.LogDebug(label + " failed.", ex);
                return false;
            }
        }
    }
}
