/*
 * Holds the status code and message of a call made through JiraConnection's send methods, with
 * assertions that throw JiraHttpResponseException when the status is not what the caller expects.
 */
using System.Net;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi
{
    public class JiraWebApiResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public string ResponseMessage { get; set; }

        public void ShouldStatusBe(HttpStatusCode expectedStatusCode, string message = null)
        {
            // The message names both statuses by name and number, for example "NoContent (204)"
            // and "NotFound (404)", and appends ", because <message>" when a reason is given.
            if (StatusCode != expectedStatusCode)
            {
                if (message != null)
                    message = ", because " + message;
                throw new JiraHttpResponseException(StatusCode, ResponseMessage, 
                    $"The Web API request expected to respond with {expectedStatusCode} ({(int) expectedStatusCode}), but responded with {StatusCode} ({(int) StatusCode}): '{ResponseMessage}'{message}.");
            }
        }

        public void ShouldStatusBeSuccessful(string message = null)
        {
            // Success means 200 through 299, so the 3xx and 4xx results that ExecuteSend hands
            // back fail here.
            if (StatusCode < HttpStatusCode.OK || StatusCode >= HttpStatusCode.MultipleChoices)
            {
                if (message != null)
                    message = ", because " + message;
                throw new JiraHttpResponseException(StatusCode, ResponseMessage, 
                    $"The Web API request expected to respond with success (2xx), but responded with {StatusCode} ({(int) StatusCode}): '{ResponseMessage}'{message}.");
            }
        }
    }
}
