/*
 * Supplies the configuration file writer for a run: a writer is available only when the
 * configuration names a main source file, and is loaded from that file.
 */
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    public class BelroDorConfigFileWriterProvider : IBelroDorConfigFileWriterProvider
    {
        public bool CanProvideWriter(SynchronizationContext context)
        {
            return context.Settings.Configuration.MainSourceFile != null;
        }

        public BelroDorConfigFileWriter CreateWriter(SynchronizationContext context)
        {
            return BelroDorConfigFileWriter.Load(context.Settings.Configuration.MainSourceFile);
        }
    }
}
