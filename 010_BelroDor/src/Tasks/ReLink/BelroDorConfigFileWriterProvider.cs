/*
 * Builds a config file writer loaded from the configuration's main source file, using the product
 * and file system from the context. CanProvideWriter is true only when that main source file is
 * set.
 */
using BelroDor.Configuration;
using BelroDor.Synchronization;

namespace BelroDor.Tasks.ReLink
{
    public class BelroDorConfigFileWriterProvider : IBelroDorConfigFileWriterProvider
    {
        public bool CanProvideWriter(CommandContext context)
        {
            return context.Settings.Configuration.MainSourceFile != null;
        }

        public BelroDorConfigFileWriter CreateWriter(CommandContext context)
        {
            return BelroDorConfigFileWriter.Load(
                context.Settings.Configuration.MainSourceFile,
                context.Settings.Product,
                context.FileSystem);
        }
    }
}
