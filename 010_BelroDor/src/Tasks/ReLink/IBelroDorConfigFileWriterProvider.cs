/*
 * Decides whether a config file writer can be made for a command context, and creates it.
 */
using BelroDor.Configuration;
using BelroDor.Synchronization;

namespace BelroDor.Tasks.ReLink
{
    public interface IBelroDorConfigFileWriterProvider
    {
        bool CanProvideWriter(CommandContext context);
        BelroDorConfigFileWriter CreateWriter(CommandContext context);
    }
}
