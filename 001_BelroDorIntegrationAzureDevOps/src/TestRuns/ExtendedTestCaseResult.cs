/*
 * Bundles one test case result with the iteration details and attachment/request pairs collected
 * for it; both lists start empty and can only be filled, never replaced.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.Integration.AzureDevOps.TestRuns
{

    internal class ExtendedTestCaseResult
    {
        public TestCaseResult TestCaseResult { get; set; }
        public List<TestIterationDetailsModel> IterationDetails { get; } = new List<TestIterationDetailsModel>();
        public List<(object attachment, TestAttachmentRequestModel request)> Attachments { get; } = new List<(object attachment, TestAttachmentRequestModel request)>();
    }
}
