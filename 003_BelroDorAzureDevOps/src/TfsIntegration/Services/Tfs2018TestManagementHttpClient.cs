/*
 * Reuses the ADO 2019 test-management client unchanged except for sub-result attachments, which
 * this server generation does not receive.
 */
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public class Tfs2018TestManagementHttpClient : Ado2019TestManagementHttpClient
    {
        public Tfs2018TestManagementHttpClient(VssConnection vssConnection, IBelroDorTracer tracer) : base(vssConnection, tracer)
        {
        }

        /// <summary>
        /// Returns null without contacting the server, so callers get no attachment reference back.
        /// </summary>
        public override TestAttachmentReference CreateTestSubResultAttachment(TestAttachmentRequestModel testAttachmentRequestModel, string teamProjectName, int testRunId, int testResultId, int subResultId)
        {
            return null;
        }
    }
}
