/*
 * Mutable record of one test case change, whose PreviousChange links to an earlier record and so
 * forms a chain back through the changes.
 */
using System;
using BelroDor.AzureDevOps.TfsIntegration.Diff;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class TestCaseChangeInfo
    {
        public DateTime LastChangedAt { get; set; }
        public bool LastChangedByBelroDor { get; set; }
        public ScenarioSyncHash SourceHash { get; set; }
        public TestCaseChangeInfo PreviousChange { get; set; }
    }
}
