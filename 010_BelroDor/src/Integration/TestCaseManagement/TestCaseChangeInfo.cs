/*
 * Records when a test case last changed, whether BelroDor made that change, the source hash, and a
 * link to the previous change record.
 */
using System;

namespace BelroDor.Integration.TestCaseManagement
{
    public class TestCaseChangeInfo
    {
        public DateTime LastChangedAt { get; set; }
        public bool LastChangedByBelroDor { get; set; }
        public ScenarioSyncHash SourceHash { get; set; }
        public TestCaseChangeInfo PreviousChange { get; set; }
    }
}
