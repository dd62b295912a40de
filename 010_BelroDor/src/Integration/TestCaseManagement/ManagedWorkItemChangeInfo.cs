/*
 * Mutable record of a work item's last change: when it happened, whether BelroDor made it, its
 * source hash, and a link to the previous change.
 */
using System;

namespace BelroDor.Integration.TestCaseManagement
{
    public class ManagedWorkItemChangeInfo
    {
        public DateTime LastChangedAt { get; set; }
        public bool LastChangedByBelroDor { get; set; }
        public ScenarioSyncHash SourceHash { get; set; }

        public ManagedWorkItemChangeInfo PreviousChange { get; set; }
    }
}
