/*
 * Carries the local test run that result matchers inspect, along with the synchronization context
 * that is passed on to the base arguments.
 */
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class TestRunnerResultMatcherArgs : ServiceArgs
    {
        public LocalTestRun LocalTestRun { get; }

        /// <summary>
        /// Read from LocalTestRun on each access; the matchers' CanProcess methods compare against
        /// this value.
        /// </summary>
        public string TestFrameworkIdentifier => LocalTestRun.TestFrameworkIdentifier;

        public TestRunnerResultMatcherArgs(ISynchronizationContext synchronizationContext, LocalTestRun localTestRun) : base(synchronizationContext)
        {
            LocalTestRun = localTestRun;
        }


        public override string GetDescription()
        {
            return $"Local test run '{LocalTestRun.Name}' ({LocalTestRun.TestFrameworkIdentifier})";
        }
    }
}
