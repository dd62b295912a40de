/*
 * Logs Azure DevOps HTTP requests and responses, with JSON bodies re-indented, while the "AdoHttp"
 * diagnostic category is on. As a DelegatingHandler it sits in the HTTP pipeline. SendAsync logs
 * the request, passes it to the inner handler, then logs the response and returns it unchanged.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelroDor.Tracing;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    internal class DiagHttpHandler : DelegatingHandler
    {
        private readonly BelroDorTracer _tracer;

        public DiagHttpHandler(BelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The category is checked before each log call, so bodies are read only while
            // diagnostics are enabled.
            if (_tracer.IsDiagCategoryEnabled("AdoHttp"))
                _tracer.LogDiag("AdoHttp", await GetRequestDiagMessage(request));

            var response = await base.SendAsync(request, cancellationToken);

            if (_tracer.IsDiagCategoryEnabled("AdoHttp"))
                _tracer.LogDiag("AdoHttp", await GetResponseDiagMessage(response));

            return response;
        }

        private async Task<string> GetRequestDiagMessage(HttpRequestMessage request)
        {
            StringBuilder result = new StringBuilder();

            await AppendContent(request.Content, result);

            // The size is the character length of the text built so far (body plus newline), not a
            // byte count. Under 5120 it shows e.g. " (body size: 3,000 B) ", and under 5 MiB it is
            // given in KB (10240 gives 10 KB). Larger text is shown in MB, and no content gives no
            // size.
            var size = result.Length == 0 ? "" :
                result.Length < 5 * 1024 ? $" (body size: {result.Length:N0} B) " :
                    result.Length < 5 * 1024 * 1024 ? $" (body size: {result.Length / 1024.0:N0} KB) " :
                        $" (body size: {result.Length / 1024.0 / 1024.0:N0} MB) ";

            // The header line goes in front, after the body has been read so it can be measured.
            result.Insert(0, $"Request: {request.Method} {request.RequestUri}{size}{Environment.NewLine}");
            return result.ToString();
        }

        private async Task<string> GetResponseDiagMessage(HttpResponseMessage response)
        {
            StringBuilder result = new StringBuilder();

            result.AppendLine($"Response: {response.StatusCode}");

            await AppendContent(response.Content, result);

            return result.ToString();
        }

        private async Task AppendContent(HttpContent httpContent, StringBuilder result)
        {
            if (httpContent == null)
                return;

            var stringContent = await httpContent.ReadAsStringAsync();
            var parsedJson = TryIndentJson(stringContent);
            result.AppendLine(parsedJson);
        }

        private string TryIndentJson(string stringContent)
        {
            // Round-trips the text through JToken to re-indent it. Text that isn't JSON throws
            // here and falls back to the raw string.
            try
            {
                return JsonConvert.SerializeObject(JsonConvert.DeserializeObject<JToken>(stringContent), Formatting.Indented);
            }
            catch
            {
            }

            return stringContent;
        }
    }
}
