using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    /// <summary>
    /// Creates the per-scenario task; ProcessMethodLabel is printed before the scenarios of each
    /// file are processed.
    /// </summary>
    public interface IScenarioTaskFactory
    {
        IBelroDorTask CreateScenarioSynchronizationTask(TestCaseSyncContext testCaseSyncContext);

        string ProcessMethodLabel { get; }
    }
}
