/*
 * Mutable bag of everything needed to create a test run: name, type, optional start and completion
 * times, configuration, pipeline references and run and result settings. Nothing is validated or
 * defaulted here; unset dates stay null.
 */
using System;
using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults;
using BelroDor.PublishTestResults;
using BelroDor.Tasks.PublishTestResults;
using BuildPipelineReferenceConfiguration = BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults.BuildPipelineReferenceConfiguration;
using ReleasePipelineReferenceConfiguration = BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults.ReleasePipelineReferenceConfiguration;

namespace BelroDor.Integration.AzureDevOps.TestRuns
{
    public class RunCreateSettings
    {
        public string RunName { get; set; }
        public TestRunType RunType { get; set; }
        public DateTimeOffset? StartedDate { get; set; }
        public DateTimeOffset? CompletedDate { get; set; }
        public bool UseExpectedResultForThenSteps { get; set; }
        public TestRunConfiguration TestConfiguration { get; set; }
        public BuildPipelineReferenceConfiguration BuildPipelineReference { get; set; }
        public ReleasePipelineReferenceConfiguration ReleasePipelineReference { get; set; }
        public TestRunSettings TestRunSettings { get; set; }
        public TestResultSettings TestResultSettings { get; set; }
        public TestRunContext TestRunContext { get; set; }
    }
}
