/*
 * Turns Cucumber Messages types into this program's own types. Timestamps become DateTimeOffset
 * values measured from the Unix epoch in UTC. Step result statuses are collapsed into TestOutcome
 * values.
 */
using System;
using Io.Cucumber.Messages.Types;

namespace BelroDor.PublishTestResults.CucumberMessages;

internal static class CucumberMessagesConverters
{
    private static readonly DateTimeOffset EpochStart = new(1970, 1, 1, 0, 0, 0, 0, TimeSpan.Zero);
    private static readonly long NanoSecondsPerTick = 100;
    private static readonly long TicksPreSecond = TimeSpan.TicksPerSecond;

    public static DateTimeOffset ToDateTimeOffset(this Timestamp timestamp)
    {
        // Nanos are cut to whole 100 ns ticks by integer division: Seconds=1, Nanos=250 gives 2 +
        // 10,000,000 ticks, so 50 ns are lost.
        var ticksToAdd = timestamp.Nanos / NanoSecondsPerTick + timestamp.Seconds * TicksPreSecond;
        return EpochStart.AddTicks(ticksToAdd);
    }

    public static TestOutcome ToOutcome(this TestStepResult result)
    {
        // A missing step result counts as Unknown rather than throwing.
        if (result == null)
            return TestOutcome.Unknown;

        return result.Status switch
        {
            TestStepResultStatus.PASSED => TestOutcome.Passed,
            TestStepResultStatus.FAILED => TestOutcome.Failed,
            TestStepResultStatus.SKIPPED => TestOutcome.NotExecuted,
            TestStepResultStatus.AMBIGUOUS => TestOutcome.Failed,
            TestStepResultStatus.UNDEFINED => TestOutcome.Failed,
            TestStepResultStatus.PENDING => TestOutcome.Pending,
            TestStepResultStatus.UNKNOWN => TestOutcome.Unknown,
            _ => TestOutcome.Unknown
        };
    }
}
