/*
 * Shared context for publishing test results, joining the command context, the local test run and
 * a resolver for value placeholders.
 */
using BelroDor.Integration.FieldUpdaters;
using BelroDor.Synchronization;

namespace BelroDor.PublishTestResults;

public interface IPublishTestResultContext
{
    ICommandContext CommandContext { get; }
    LocalTestRun LocalTestRun { get; }
    IValuePlaceholderResolver ValuePlaceholderResolver { get; }
}
