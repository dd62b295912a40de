using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    /// <summary>
    /// Creates a synchronization task for one scenario
    /// Implementations are registered per scenario provider (such as Feature file or a Test method) by using
    /// <see cref="BelroDorGlueProviderBase.AddTask"/>.
    /// </summary>
    public interface ILocalTestCaseTaskFactory
    {
        /// <summary>
        /// Human friendly description about the method processing the scenario (e.g. test file generation or automation state update)
        /// </summary>
        string ProcessMethodLabel { get; }

        /// <summary>
        /// Creates the synchronization task
        /// </summary>
        /// <param name="testCaseSyncContext">Synchronization context about the scenario</param>
        /// <returns>Scenario synchronization task</returns>
        IBelroDorTask CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext testCaseSyncContext);
    }
}
