/*
 * Carries the command context and the local test run to the matchers. The framework identifier is
 * read from the run on every access rather than stored separately.
 */
#nullable disable
using BelroDor.Plugins;
using BelroDor.Synchronization;

namespace BelroDor.PublishTestResults.Matchers;

public class TestRunnerResultMatcherArgs : ServiceArgs
{
    public LocalTestRun LocalTestRun { get; }
    public string TestFrameworkIdentifier => LocalTestRun.TestFrameworkIdentifier;

    public TestRunnerResultMatcherArgs(ICommandContext commandContext, LocalTestRun localTestRun) : base(commandContext)
    {
        LocalTestRun = localTestRun;
    }

    public override string GetDescription()
    {
        return $"Local test run '{LocalTestRun.Name}' ({LocalTestRun.TestFrameworkIdentifier})";
    }
}
