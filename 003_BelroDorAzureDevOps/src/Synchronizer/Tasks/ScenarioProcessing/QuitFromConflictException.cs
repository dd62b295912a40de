/*
 * Signals that a conflict must stop the whole synchronization run.
 */
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    public class QuitFromConflictException : BelroDorException
    {
    }
}
