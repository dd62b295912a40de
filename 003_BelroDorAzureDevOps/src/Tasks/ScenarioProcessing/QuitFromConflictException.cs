/*
 * Stops the whole run; ScenarioTaskBase maps it to FailedAndQuit.
 */
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    public class QuitFromConflictException : BelroDorException
    {
    }
}
