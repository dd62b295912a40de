/*
 * Logs outgoing HTTP requests and their responses to the "AdoHttp" diagnostic category as a
 * handler in the HTTP pipeline. The category is checked before the request and again after the
 * response. Bodies are read and formatted only when logging is enabled, and JSON bodies are
 * re-indented for readability.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BelroDor.AzureDevOps.Tracing;


namespace BelroDor.AzureDevOps.TfsIntegration
{
    internal class TfsDiagHttpHandler : DelegatingHandler
    {
        public const string DiagCategory = "AdoHttp";

        private readonly BelroDorTracer _tracer;

        public TfsDiagHttpHandler(BelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (_tracer.IsDiagCategoryEnabled(DiagCategory))
            {
                _tracer.LogDiag(DiagCategory, await GetRequestDiagMessage(request));
            }

            var response = await base.SendAsync(request, cancellationToken);

            if (_tracer.IsDiagCategoryEnabled(DiagCategory))
            {
                _tracer.LogDiag( DiagCategory, await GetResponseDiagMessage(response));
            }

            return response;
        }

        private async Task<string> GetRequestDiagMessage(HttpRequestMessage request)
        {
            var result = new StringBuilder();
            await AppendContent(request.Content, result);

            // The size counts characters of the indented body plus its line break, not wire bytes.
            // For example, 3,000 characters gives "3,000 B" and 10,000 gives 10000/1024 ≈ 9.77,
            // shown as "10 KB".
            var dataSizeStr = result.Length == 0 ? "" :
                result.Length < 5 * 1024 ? $" (body size: {result.Length:N0} B) " :
                result.Length < 5 * 1024 * 1024 ? $" (body size: {(double)result.Length / 1024:N0} KB) " :
                $" (body size: {(double)result.Length / 1024 / 1024:N0} MB) ";

            // The header is inserted after the size is measured, so it is not counted in the body
            // size.
            result.Insert(0, $"Request: {request.Method} {request.RequestUri}{dataSizeStr}{Environment.NewLine}");

            return result.ToString();
        }

        private async Task<string> GetResponseDiagMessage(HttpResponseMessage response)
        {
            var result = new StringBuilder();
            result.AppendLine($"Response: {response.StatusCode}");
            await AppendContent(response.Content, result);
            return result.ToString();
        }

        private async Task AppendContent(HttpContent httpContent, StringBuilder result)
        {
            if (httpContent != null)
            {
                var stringContent = TryIndentJson(await httpContent.ReadAsStringAsync());
                result.AppendLine(stringContent);
            }
        }

        private string TryIndentJson(string stringContent)
        {
            try
            {
                // Any body that fails to parse as JSON is logged as its raw text.
                return JsonConvert.SerializeObject(JsonConvert.DeserializeObject<JToken>(stringContent), Formatting.Indented);

            }
            catch
            {
                return stringContent;
            }
        }
    }
}
