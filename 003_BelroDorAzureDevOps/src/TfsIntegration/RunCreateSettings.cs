/*
 * Holds the options for creating a test run and its results: name and comments, run type, optional
 * start and completion times, sub-result and Then-step handling, the test configuration, and
 * optional build and release pipeline references.
 */
using System;
using BelroDor.AzureDevOps.Configuration;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class RunCreateSettings
    {
        public string RunName { get; set; }
        public string RunComment { get; set; }
        public string TestResultComment { get; set; }
        public TestRunType RunType { get; set; }
        public DateTime? StartedDate { get; set; }
        public DateTime? CompletedDate { get; set; }
        public bool CreateSubResults { get; set; }
        public bool UseExpectedResultForThenSteps { get; set; }
        public TypedWrappers.TestRunConfiguration TestConfiguration { get; set; }
        public BuildPipelineReferenceConfiguration BuildPipelineReference { get; set; }
        public ReleasePipelineReferenceConfiguration ReleasePipelineReference { get; set; }
    }
}
