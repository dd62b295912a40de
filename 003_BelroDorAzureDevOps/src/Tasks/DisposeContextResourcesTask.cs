/*
 * Disposes the remote connection and the feature file generator held on the synchronization
 * context, and clears both references. A failed disposal is logged verbosely instead of thrown,
 * and it turns the result into CompletedWithWarning.
 */
using System;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(1, RunForFailedAndQuit = true)]
    public class DisposeContextResourcesTask : BelroDorTaskBase
    {
        public override TaskResult Perform(SynchronizationContext context)
        {
            bool remoteConnectionDisposed = DisposeResource(context, context.RemoteConnection, "Server disconnect");
            context.RemoteConnection = null;

            // The generator is disposed only when disposing the connection succeeded, but its
            // reference is cleared either way.
            bool featureFileDesignTimeGeneratorDisposed = remoteConnectionDisposed &&
                                                          DisposeResource(context, context.FeatureFileGenerator,
                                                              "Dispose feature file generator");
            context.FeatureFileGenerator = null;

            return featureFileDesignTimeGeneratorDisposed ? TaskResult.Completed : TaskResult.CompletedWithWarning;
        }

        private bool DisposeResource(SynchronizationContext context, IDisposable disposable, string label)
        {
            // A null resource counts as success, so a run that never opened it still completes.
            if (disposable == null)
                return true;

            try
            {
                disposable.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                context.Tracer.LogVerbose(label + " failed.", ex);
                return false;
            }
        }
    }
}
