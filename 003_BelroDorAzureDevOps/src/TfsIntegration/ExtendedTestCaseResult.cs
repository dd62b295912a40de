/*
 * Bundles a test case result with its iteration details and its attachment request models, each
 * model paired with an untyped entity object.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    class ExtendedTestCaseResult
    {
        public TestCaseResult TestCaseResult { get; set; }
        public List<TestIterationDetailsModel> IterationDetails { get; } = new List<TestIterationDetailsModel>();
        public List<(object Entity, TestAttachmentRequestModel Model)> Attachments { get; } = new List<(object Entity, TestAttachmentRequestModel Model)>();
    }
}
