using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    /// <summary>
    /// Thrown to stop the whole run; Perform reports FailedAndQuit.
    /// </summary>
    public class QuitFromConflictException : BelroDorException
    {
        public QuitFromConflictException() { }
    }
}
