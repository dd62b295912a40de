/*
 * Contract for creating the task that synchronizes one scenario definition context, plus a label
 * naming the processing method.
 */
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    public interface IScenarioDefinitionTaskFactory
    {
        IBelroDorTask CreateScenarioSynchronizationTask(ScenarioDefinitionContext scenarioDefinitionContext);
        string ProcessMethodLabel { get; }
    }
}
