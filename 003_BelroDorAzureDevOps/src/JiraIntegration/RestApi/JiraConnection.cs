/*
 * Wraps an HttpClient to call a JSON web API synchronously, turning status codes into either
 * exceptions or response objects. ExecuteGet throws on any non-2xx status and otherwise
 * deserializes the body into the requested type. The Post, Put and Delete methods all go through
 * ExecuteSend, which throws only for statuses below 200 or from 500 up and hands 3xx and 4xx
 * results back for the caller to check. Request bodies use the shared settings from
 * GetJsonSerializerSettings, which AdfText also uses, and every call blocks on .Result.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi
{
    public class JiraConnection : IDisposable
    {
        /// <summary>
        /// Category name handed to the tracer for every trace built in LogResponse.
        /// </summary>
        public const string DiagCategory = "JiraHttp";
        private readonly HttpClient _httpClient;
        private readonly BelroDorTracer _tracer;

        public HttpClient HttpClient => _httpClient;

        /// <summary>
        /// The connection takes ownership of the client, because Dispose disposes it; disposing
        /// this connection therefore ends that client for any other holder.
        /// </summary>
        public JiraConnection(HttpClient httpClient, BelroDorTracer tracer)
        {
            _httpClient = httpClient;
            _tracer = tracer;
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        public TData ExecuteGet<TData>(string endpoint)
        {
            // The status check runs before logging, so a failing GET throws without a trace entry.
            HttpResponseMessage response = HttpClient.GetAsync(endpoint).Result;
            SanityCheck(response);
            var responseContent = ReadContent(response);
            LogResponse(response, responseContent);
            // Uses JsonConvert without passing the settings from GetJsonSerializerSettings.
            return JsonConvert.DeserializeObject<TData>(responseContent);
        }

        public WebApiResponse<TData> ExecutePost<TData>(string endpoint, object data)
        {
            return ExecuteSend<TData>(endpoint, data, HttpMethod.Post);
        }

        /// <summary>
        /// The non-generic overloads use TData = string, so a 2xx body comes back unparsed in
        /// ResponseData.
        /// </summary>
        public JiraWebApiResponse ExecutePost(string endpoint, object data)
        {
            return ExecuteSend<string>(endpoint, data, HttpMethod.Post);
        }

        public JiraWebApiResponse ExecutePut(string endpoint, object data)
        {
            return ExecuteSend<string>(endpoint, data, HttpMethod.Put);
        }

        /// <summary>
        /// With no data, the DELETE carries no request body.
        /// </summary>
        public JiraWebApiResponse ExecuteDelete(string endpoint, object data = null)
        {
            return ExecuteSend<string>(endpoint, data, HttpMethod.Delete);
        }

        /// <summary>
        /// Property names become camelCase (Summary becomes "summary"), but dictionary keys are
        /// written as given, so keys such as those in EditIssueBody.Fields keep their case. Enums
        /// become camelCase strings and null properties are left out. The indented flag only
        /// changes whitespace.
        /// </summary>
        public static JsonSerializerSettings GetJsonSerializerSettings(bool indented = false)
        {
            return new JsonSerializerSettings
            { 
                ContractResolver = new CamelCasePropertyNamesContractResolver
                {
                    NamingStrategy = { ProcessDictionaryKeys = false }
                },
                Converters = new List<JsonConverter> { new StringEnumConverter { NamingStrategy = new CamelCaseNamingStrategy() }},
                Formatting = indented ? Formatting.Indented : Formatting.None,
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        private WebApiResponse<TData> ExecuteSend<TData>(string endpoint, object data, HttpMethod httpMethod)
        {
            HttpContent content = null;
            // A null data object means no HttpContent at all, not an empty JSON body.
            if (data != null)
            {
                // Indented output keeps the request body readable when LogResponse copies it into
                // the trace.
                var requestJson = JsonConvert.SerializeObject(data, GetJsonSerializerSettings(indented: true));
                content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            }
            var requestMessage = new HttpRequestMessage(httpMethod, endpoint)
            {
                Content = content
            };
            var response = HttpClient.SendAsync(requestMessage).Result;
            // Logging happens before the status check, so a response that then throws is still
            // traced.
            LogResponse(response);
            // An upperRange of 500 lets 2xx, 3xx and 4xx through. A 404 comes back as a response
            // object, while a 503 or a status below 200 throws JiraHttpResponseException.
            SanityCheck(response, upperRange: 500);
            var responseContent = ReadContent(response);
            TData responseData = default(TData);
            // Only 2xx responses fill ResponseData; for 3xx and 4xx it stays default(TData) and
            // the caller reads StatusCode and ResponseMessage.
            if (response.StatusCode >= HttpStatusCode.OK && response.StatusCode < HttpStatusCode.MultipleChoices)
            {
                // When TData is string, the raw body is passed through with an object cast instead
                // of being parsed as JSON.
                responseData =
                    typeof(TData) == typeof(string)
                        ? (TData) (object) responseContent
                        : JsonConvert.DeserializeObject<TData>(responseContent);
            }

            return new WebApiResponse<TData>
            {
                StatusCode = response.StatusCode,
                ResponseMessage = GetResponseMessage(response),
                ResponseData = responseData
            };
        }

        /// <summary>
        /// Any exception while reading the body becomes null, so an unreadable body is handled like
        /// a missing one.
        /// </summary>
        private string ReadContent(HttpResponseMessage response)
        {
            try
            {
                return response.Content.ReadAsStringAsync().Result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Throws unless 200 &lt;= status &lt; upperRange, so the default of 300 accepts 2xx only.
        /// The exception carries the status, the GetResponseMessage text as Value and a full
        /// sentence as Message.
        /// </summary>
        private void SanityCheck(HttpResponseMessage response, int upperRange = 300)
        {
            if (response.StatusCode < HttpStatusCode.OK || response.StatusCode >= (HttpStatusCode) upperRange)
            {
                var message = GetResponseMessage(response);
                throw new JiraHttpResponseException(response.StatusCode, message,
                    $"The Web API request should be completed with success, not with error '{message}'");
            }
        }

        /// <summary>
        /// Formats the response as "&lt;status name&gt;: &lt;body&gt;", for example "NotFound:
        /// {...}". When the body cannot be read, the reason phrase is used instead.
        /// </summary>
        private string GetResponseMessage(HttpResponseMessage response)
        {
            if (response == null)
                return null;

            string responseContent = ReadContent(response);
            return string.Format("{0}: {1}", response.StatusCode, responseContent ?? response.ReasonPhrase);
        }

        /// <summary>
        /// The trace text is built inside a callback passed to the tracer. It lists the method and
        /// URI, the request body when it is StringContent, the status with its reason phrase, and
        /// the response body.
        /// </summary>
        private void LogResponse(HttpResponseMessage response, string content = null)
        {
            _tracer.LogDiag(DiagCategory, () =>
            {
                var traceBuilder = new StringBuilder();
                traceBuilder.Append(response.RequestMessage.Method);
                traceBuilder.Append(" ");
                traceBuilder.AppendLine(response.RequestMessage.RequestUri.ToString());
                if (response.RequestMessage.Content is StringContent stringRequestContent)
                    traceBuilder.AppendLine(stringRequestContent.ReadAsStringAsync().Result);

                traceBuilder.AppendLine(string.Format("{0}: {1}", response.StatusCode, response.ReasonPhrase));
                // Callers that already read the body pass it in; otherwise it is read here, and a
                // null read leaves the body out of the trace.
                if (content == null)
                    content = ReadContent(response);

                if (content != null)
                    traceBuilder.AppendLine(content);
                traceBuilder.AppendLine();

                return traceBuilder.ToString();
            });
        }
    }
}
