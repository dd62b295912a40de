using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    /// <summary>
    /// Thrown to rebuild and rerun this scenario's task from the factory.
    /// </summary>
    public class RetryScenarioDefinitionSynchronizationException : BelroDorException
    {
        public RetryScenarioDefinitionSynchronizationException() { }
    }
}
