/*
 * Asks for the scenario task to be rebuilt and queued again at the front.
 */
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    public class RetryScenarioSynchronizationException : BelroDorException
    {
    }
}
