/*
 * Finds a scenario's test method and returns its automation settings, given the sync settings and
 * the scenario context.
 */
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration.Diff;

namespace BelroDor.AzureDevOps.SpecFlow
{
    public interface ITestMethodLocator
    {
        AutomationSettings FindTestMethod(SyncSettings settings, TestCaseSyncContext testCaseSyncContext);
    }
}
