/*
 * Send result with the parsed body; ResponseData holds default(TData) unless the status was 2xx.
 */
namespace BelroDor.AzureDevOps.JiraIntegration.RestApi
{
    public class WebApiResponse<TData> : JiraWebApiResponse
    {
        public TData ResponseData { get; set; }
    }
}
