/*
 * One entry in a chain of test case changes, linked through PreviousChange.
 */
namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    using System;

    public class TestCaseChangeInfo
    {
        public DateTime LastChangedAt { get; set; }

        public bool LastChangedByBelroDor { get; set; }

        public string SourceHash { get; set; }

        public TestCaseChangeInfo PreviousChange { get; set; }
    }
}
