/*
 * Finds automation settings for a test case from the given sync settings and context.
 */
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;

namespace BelroDor.SpecFlow
{
    public interface ITestMethodLocator
    {
        AutomationSettings FindTestMethod(SyncSettings settings, TestCaseSyncContext testCaseSyncContext);
    }
}
