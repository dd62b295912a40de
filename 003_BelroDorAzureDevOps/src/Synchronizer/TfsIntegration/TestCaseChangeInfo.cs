using System;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;

#nullable enable
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    /// <summary>
    /// Details of a test case's last change; PreviousChange links to the change before it.
    /// </summary>
    public class TestCaseChangeInfo
    {
        public DateTime LastChangedAt { get; set; }
        public bool LastChangedByBelroDor { get; set; }
        public ScenarioSyncHash? SourceHash { get; set; }

        public TestCaseChangeInfo? PreviousChange { get; set; }
    }
}
