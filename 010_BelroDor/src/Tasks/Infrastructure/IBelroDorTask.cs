/*
 * A task performed on a command context, carrying a level and a fail-and-quit flag.
 */
using BoDi;
using BelroDor.Synchronization;

namespace BelroDor.Tasks.Infrastructure
{
    public interface IBelroDorTask
    {
        int Level { get; }
        bool RunForFailedAndQuit { get; }

        TaskResult Perform(CommandContext context);
    }
}
