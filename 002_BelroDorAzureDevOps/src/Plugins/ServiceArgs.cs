/*
 * Base for arguments passed to services. Tracer, tag services, settings and configuration are not
 * stored; they are read through the synchronization context on each access. GetDescription
 * supplies the text that service-not-found errors show for these arguments.
 */
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Plugins
{
    public abstract class ServiceArgs
    {
        internal ISynchronizationContext SynchronizationContext { get; }
        internal ISyncSettings SyncSettings => SynchronizationContext.Settings;
        public IBelroDorTracer Tracer => SynchronizationContext.Tracer;
        public ITagServices TagServices => SynchronizationContext.TagServices;
        public BelroDorConfiguration Configuration => SynchronizationContext.Settings.Configuration;

        protected ServiceArgs(ISynchronizationContext synchronizationContext)
        {
            SynchronizationContext = synchronizationContext;
        }

        public abstract string GetDescription();
    }
}
