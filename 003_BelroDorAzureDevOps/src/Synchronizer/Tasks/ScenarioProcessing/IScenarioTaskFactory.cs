/*
 * Builds one synchronization task per scenario from its ScenarioSyncContext, and exposes a
 * ProcessMethodLabel string alongside.
 */
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    public interface IScenarioTaskFactory
    {
        string ProcessMethodLabel { get; }
        IBelroDorTask CreateScenarioSynchronizationTask(ScenarioSyncContext scenarioSyncContext);
    }
}
