/*
 * Supplies a config file writer for a synchronization context; CanProvideWriter tells whether
 * CreateWriter can be used for that context.
 */
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    public interface IBelroDorConfigFileWriterProvider
    {
        bool CanProvideWriter(SynchronizationContext context);
        BelroDorConfigFileWriter CreateWriter(SynchronizationContext context);
    }
}
