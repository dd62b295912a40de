/*
 * Asks ScenarioTaskBase to requeue a fresh task for the scenario.
 */
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    public class RetryScenarioSynchronizationException : BelroDorException
    {
    }
}
