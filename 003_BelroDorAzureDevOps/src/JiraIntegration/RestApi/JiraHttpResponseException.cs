/*
 * Exception carrying an HTTP status and an arbitrary Value, thrown by JiraConnection and
 * JiraWebApiResponse when a status check fails.
 */
using System.Net;
using System.Net.Http;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi
{
    public class JiraHttpResponseException : HttpRequestException
    {
        readonly string _message = null;

        public int Status { get; set; } = 500;

        public object Value { get; set; }

        /// <summary>
        /// An explicit message takes precedence. Otherwise the text is "&lt;Status&gt;:
        /// &lt;Value&gt;", which gives "500: " for a parameterless instance because Status defaults
        /// to 500.
        /// </summary>
        public override string Message => _message ?? string.Format("{0}: {1}", Status, Value);

        public HttpStatusCode StatusCode => (HttpStatusCode) Status;

        public JiraHttpResponseException()
        {
        }

        public JiraHttpResponseException(HttpStatusCode statusCode, object value = null, string message = null)
        {
            Value = value;
            Status = (int) statusCode;
            _message = message;
        }
    }
}
