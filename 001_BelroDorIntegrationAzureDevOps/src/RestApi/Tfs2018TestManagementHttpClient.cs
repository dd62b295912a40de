/*
 * Inherits all behavior from Ado2019TestManagementHttpClient except subresult attachments, which
 * this class does not create.
 */
using BelroDor.Tracing;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public class Tfs2018TestManagementHttpClient : Ado2019TestManagementHttpClient
    {
        public Tfs2018TestManagementHttpClient(VssConnection vssConnection, IBelroDorTracer tracer) : base(vssConnection, tracer)
        {
        }

        /// <summary>
        /// Returns null without calling the base.
        /// </summary>
        public override TestAttachmentReference CreateTestSubResultAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId, int testResultId, int subResultId)
        {
            return null;
        }
    }
}
