/*
 * Builds automation settings from the tool settings and the current artifact sync context.
 */
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;

namespace BelroDor.Integration.AzureDevOps;

public interface IAutomationSettingsProvider
{
    AutomationSettings GetAutomationSettings(IBelroDorSettings settings, IArtifactSyncContext artifactSyncContext);
}
