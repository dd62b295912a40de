/*
 * A base for web API clients: subclasses supply the diagnostic category, and the HttpClient they
 * pass in carries every request. Each call blocks on the async HttpClient method, reads the body
 * as a string, logs request and response through the tracer, checks the status, and only then
 * deserializes with Newtonsoft.Json. The extension class maps POST, PUT and DELETE onto
 * ExecuteSend, and RestApiResponseException carries the status and body text of a rejected answer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using BelroDor.Tracing;

namespace BelroDor.Integration.RestApiServices
{
    /// <summary>
    /// Wraps one HttpClient (owned and disposed by the connection) and sends JSON requests to a web
    /// API, returning deserialized data and logging each exchange under DiagCategory.
    /// </summary>
    public abstract class RestApiConnection : IRestApiConnection
    {
        private readonly HttpClient _httpClient;

        public IBelroDorTracer Tracer { get; }
        protected abstract string DiagCategory { get; }

        protected RestApiConnection(HttpClient httpClient, IBelroDorTracer tracer)
        {
            _httpClient = httpClient;
            Tracer = tracer;
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        /// <summary>
        /// Property names are written camelCase but dictionary keys keep their case; enums become
        /// camelCase strings and null properties are left out.
        /// </summary>
        public static JsonSerializerSettings GetDefaultJsonSerializerSettings(bool indented = false)
        {
            // A new settings object is built on each call, so a caller can change the one it gets
            // without affecting any other.
            return new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver
                {
                    NamingStrategy = { ProcessDictionaryKeys = false }
                },
                Converters = new List<JsonConverter> { new StringEnumConverter { NamingStrategy = new CamelCaseNamingStrategy() } },
                Formatting = indented ? Formatting.Indented : Formatting.None,
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        /// <summary>
        /// Any status outside 2xx throws RestApiResponseException before the body is deserialized.
        /// </summary>
        public TData ExecuteGet<TData>(string endpoint)
        {
            // .Result blocks the calling thread until the response arrives; transport failures
            // surface as an AggregateException wrapping the inner exception.
            HttpResponseMessage response = _httpClient.GetAsync(endpoint).Result;
            var responseContent = ReadContent(response);
            // Logging comes before the status check, so failed exchanges are traced too.
            LogResponse(response, responseContent);
            SanityCheck(response);
            // The body is parsed with Newtonsoft defaults, not the camelCase settings used for
            // sending; the default property matching ignores case.
            return JsonConvert.DeserializeObject<TData>(responseContent);
        }

        /// <summary>
        /// Sends data as indented UTF-8 JSON, or with no body when data is null. Only 2xx is accepted
        /// unless acceptResponseAbove200 is set, in which case 3xx and 4xx come back in the response
        /// (with default ResponseData) for the caller to check.
        /// </summary>
        public RestApiResponse<TData> ExecuteSend<TData>(string endpoint, object data, HttpMethod httpMethod, bool acceptResponseAbove200 = false)
        {
            HttpContent content = null;
            if (data != null)
            {
                // Serialized with the shared settings in indented form; LogResponse later reads
                // this same text back from the request for the trace.
                var requestJson = JsonConvert.SerializeObject(data, GetDefaultJsonSerializerSettings(indented: true));
                content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            }
            var requestMessage = new HttpRequestMessage(httpMethod, endpoint) { Content = content };
            var response = _httpClient.SendAsync(requestMessage).Result;
            var responseContent = ReadContent(response);
            LogResponse(response, responseContent);
            // With acceptResponseAbove200 the upper bound is 500, so a 404 passes while a 500
            // still throws; without it, anything from 300 up throws.
            SanityCheck(response, upperRange: acceptResponseAbove200 ? 500 : 300);

            TData responseData = default;
            // Only a 2xx body is parsed; a 3xx or 4xx that was let through keeps default data and
            // exposes its text through ResponseMessage.
            if (response.StatusCode >= HttpStatusCode.OK && response.StatusCode < HttpStatusCode.MultipleChoices)
            {
                // When TData is string, the raw body is returned unparsed, which the
                // string-returning extensions rely on.
                responseData = typeof(TData) == typeof(string)
                    ? (TData)(object)responseContent
                    : JsonConvert.DeserializeObject<TData>(responseContent);
            }

            return new RestApiResponse<TData>
            {
                StatusCode = response.StatusCode,
                ResponseMessage = GetResponseMessage(response, responseContent),
                ResponseData = responseData
            };
        }

        /// <summary>
        /// A body that cannot be read becomes null, so callers fall back to the reason phrase
        /// instead of failing a second time.
        /// </summary>
        private static string ReadContent(HttpResponseMessage response)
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

        private static void SanityCheck(HttpResponseMessage response, int upperRange = 300)
        {
            if (response.StatusCode < HttpStatusCode.OK || response.StatusCode >= (HttpStatusCode)upperRange)
            {
                // Reads the content again; HttpClient buffers the response by default, so this
                // gives the same text already logged.
                var message = GetResponseMessage(response, ReadContent(response));
                throw new RestApiResponseException(response.StatusCode, message,
                    $"The Web API request should be completed with success, not with error '{message}'");
            }
        }

        private static string GetResponseMessage(HttpResponseMessage response, string responseContent)
        {
            // For example a 400 with body {} reads BadRequest: {}; with a null body, the status
            // name is followed by the server's reason phrase.
            return $"{response.StatusCode}: {responseContent ?? response.ReasonPhrase}";
        }

        private void LogResponse(HttpResponseMessage response, string content)
        {
            Tracer.LogDiag(DiagCategory, () =>
            {
                var traceBuilder = new StringBuilder();
                traceBuilder.Append(response.RequestMessage?.Method);
                traceBuilder.Append(" ");
                traceBuilder.AppendLine(response.RequestMessage?.RequestUri?.ToString());
                // Only string request bodies are echoed, which covers every body ExecuteSend
                // builds; StringContent can still be read after the request was sent.
                if (response.RequestMessage?.Content is StringContent stringRequestContent)
                    traceBuilder.AppendLine(stringRequestContent.ReadAsStringAsync().Result);
                traceBuilder.AppendLine($"{response.StatusCode}: {response.ReasonPhrase}");
                if (content != null)
                    traceBuilder.AppendLine(content);
                return traceBuilder.ToString();
            });
        }
    }

    /// <summary>
    /// The sends of <see cref="IRestApiConnection"/> by HTTP method; only 2xx is accepted.
    /// </summary>
    public static class RestApiConnectionExtensions
    {
        public static RestApiResponse<TData> ExecutePost<TData>(this IRestApiConnection connection, string endpoint, object data)
            => connection.ExecuteSend<TData>(endpoint, data, HttpMethod.Post);

        /// <summary>
        /// The non-generic forms return the raw body as a string.
        /// </summary>
        public static RestApiResponse<string> ExecutePost(this IRestApiConnection connection, string endpoint, object data)
            => connection.ExecuteSend<string>(endpoint, data, HttpMethod.Post);

        public static RestApiResponse<TData> ExecutePut<TData>(this IRestApiConnection connection, string endpoint, object data)
            => connection.ExecuteSend<TData>(endpoint, data, HttpMethod.Put);

        /// <summary>
        /// Data defaults to null here, so the request is sent without a body.
        /// </summary>
        public static RestApiResponse<string> ExecutePut(this IRestApiConnection connection, string endpoint, object data = null)
            => connection.ExecuteSend<string>(endpoint, data, HttpMethod.Put);

        public static RestApiResponse<string> ExecuteDelete(this IRestApiConnection connection, string endpoint, object data = null)
            => connection.ExecuteSend<string>(endpoint, data, HttpMethod.Delete);
    }

    /// <summary>
    /// A web API answer outside the accepted status range; carries the status and the response text.
    /// </summary>
    public class RestApiResponseException : HttpRequestException
    {
        /// <summary>
        /// Hides the base StatusCode, which is nullable in HttpRequestException, with a
        /// non-nullable one set from the same value.
        /// </summary>
        public new HttpStatusCode StatusCode { get; }
        public string ResponseMessage { get; }

        public RestApiResponseException(HttpStatusCode statusCode, string responseMessage, string message)
            : base(message, null, statusCode)
        {
            StatusCode = statusCode;
            ResponseMessage = responseMessage;
        }
    }
}
