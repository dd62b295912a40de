/*
 * Request body holding a single AdfText, written under the name "body" by the camel-case settings.
 */
using Newtonsoft.Json;
using BelroDor.AzureDevOps.JiraIntegration.RestApi.Models.Adf;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models
{
    public class AddCommentBody
    {
        public AdfText Body { get; set; }
    }
}
