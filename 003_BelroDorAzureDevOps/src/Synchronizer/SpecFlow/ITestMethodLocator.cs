/*
 * Contract returning AutomationSettings for a scenario's sync context under the given
 * SyncSettings.
 */
namespace BelroDor.AzureDevOps.Synchronizer.SpecFlow
{
    public interface ITestMethodLocator
    {
        AutomationSettings FindTestMethod(SyncSettings settings, Synchronization.ScenarioSyncContext scenarioSyncContext);
    }
}
