/*
 * Posts test-result iteration, step and parameter data to the server's legacy TestManagement SOAP
 * service. The UpdateTestResults envelope is built as a string. UpdateTestResultsAsync adds one
 * ResultUpdateRequest for each result that has iteration details, and AddIterationXmlSnippet
 * writes each iteration and its steps. Small helpers add an optional attribute or element only
 * when its value is set. ExecuteLegacySoapRequest posts the body to a path resolved against the
 * client's base address. It turns a failure during the exchange, or a status outside 200–299, into
 * a TeamFoundationServerException. The constructors only pass their arguments to
 * VssHttpClientBase.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public class LegacySoapHttpClient : VssHttpClientBase
    {
        /// <summary>
        /// Category used by every LogDiag call in this class.
        /// </summary>
        public const string DiagCategory = nameof(LegacySoapHttpClient);

        public LegacySoapHttpClient(Uri baseUrl, VssCredentials credentials)
            : base(baseUrl, credentials)
        {
        }

        public LegacySoapHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings)
            : base(baseUrl, credentials, settings)
        {
        }

        public LegacySoapHttpClient(Uri baseUrl, VssCredentials credentials, params DelegatingHandler[] handlers)
            : base(baseUrl, credentials, handlers)
        {
        }

        public LegacySoapHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings, params DelegatingHandler[] handlers)
            : base(baseUrl, credentials, settings, handlers)
        {
        }

        public LegacySoapHttpClient(Uri baseUrl, HttpMessageHandler pipeline, Boolean disposeHandler)
            : base(baseUrl, pipeline, disposeHandler)
        {
        }

        /// <summary>
        ///   Updates the result of a test execution performed against a file to Azure DevOps Test Manager
        /// </summary>
        public async Task<int> UpdateTestResultsAsync(
            TestCaseResult[] testCaseResults,
            string projectName,
            int testRunId,
            IBelroDorTracer tracer = null)
        {
            // From https://docs.microsoft.com/en-us/previous-versions/dd386281(v=msdn.10)
            StringBuilder sbRequest = new StringBuilder();
            // Opens the envelope; the requests element stays open until the text appended after
            // the loop closes it.
            sbRequest.AppendLine(
                @"<s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"">
                  <s:Body>
                    <UpdateTestResults xmlns=""http://schemas.microsoft.com/TeamFoundation/2010/07/TCM/TestManagement/01"">
                      <requests>");

            // Counts the results that produce a request; it is returned, and it decides whether
            // anything is posted.
            int counter = 0;
            foreach (var tcr in testCaseResults)
            {
                // A result with null or empty IterationDetails gets no element at all, not even a
                // TestCaseResult reference.
                if (tcr.IterationDetails == null || !tcr.IterationDetails.Any())
                    continue;
                counter++;

                sbRequest.AppendLine(
                    $@"<ResultUpdateRequest TestResultId=""{tcr.Id}"" TestRunId=""{testRunId}"">
                          <ActionResults>");
                foreach (var resultAction in tcr.IterationDetails)
                {
                    // Each iteration adds one TestIterationResult, followed by one TestStepResult
                    // for each of its action results.
                    AddIterationXmlSnippet(sbRequest, resultAction, tcr.Id, testRunId);
                }
                sbRequest.AppendLine("</ActionResults>");

                // The Parameters element is written only when at least one iteration has
                // parameters, so no empty element is sent.
                if (tcr.IterationDetails.Any(i => i.Parameters != null && i.Parameters.Any()))
                {
                    sbRequest.AppendLine("<Parameters>");
                    foreach (var resultAction in tcr.IterationDetails)
                    {
                        if (resultAction.Parameters != null && resultAction.Parameters.Any())
                        {
                            foreach (var param in resultAction.Parameters)
                            {
                                // Each parameter value is converted to bytes by
                                // TestResultParameterModel.ValueToBytes and sent Base64-encoded
                                // inside Expected.
                                sbRequest.AppendLine(
                                    $@"<TestResultParameter TestResultId=""{tcr.Id}"" TestRunId=""{testRunId}"" IterationId=""{param.IterationId}"" ActionPath=""{param.ActionPath}"" ParameterName=""{param.ParameterName}"">
                                <Expected>{Convert.ToBase64String(TestResultParameterModel.ValueToBytes(param.Value))}</Expected>
                            </TestResultParameter>");
                            }
                        }
                    }

                    sbRequest.AppendLine("</Parameters>");
                }

                // Each request ends by naming the result it updates with the same run and result
                // ids.
                sbRequest.AppendLine(
                    $@"<TestCaseResult>
                            <Id TestResultId=""{tcr.Id}"" TestRunId=""{testRunId}""/>
                          </TestCaseResult>
                        </ResultUpdateRequest>");
            }

            // The project name is HTML-encoded so characters such as & or < keep the document
            // well-formed.
            sbRequest.AppendLine("</requests>\r\n                      <projectName>" + WebUtility.HtmlEncode(projectName) + @"</projectName>
                    </UpdateTestResults>
                  </s:Body>
                </s:Envelope>");

            string requestContent = sbRequest.ToString();
            // If no result had iterations, the envelope is built but not posted, and 0 is
            // returned.
            if (counter > 0)
            {
                await ExecuteLegacySoapTestManagementRequest(requestContent, tracer);
            }

            return counter;
        }

        private async Task ExecuteLegacySoapTestManagementRequest(string xml, IBelroDorTracer tracer)
        {
            await ExecuteLegacySoapRequest(xml, "TestManagement/v2.0/TestManagementWebService3.asmx", tracer);
        }

        private async Task ExecuteLegacySoapRequest(string xml, string servicePath, IBelroDorTracer tracer)
        {
            // Logs the full request body at diagnostic level before sending.
            tracer?.LogDiag(DiagCategory, $"ExecuteLegacySoapRequest to '{servicePath}':{Environment.NewLine}{xml}");

            string resultContent = "";
            // Starts as InternalServerError so the exception message has a status even when the
            // post throws before any response arrives.
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            try
            {
                var content = new StringContent(xml, Encoding.UTF8, "application/soap+xml");

                var response = await Client.PostAsync(GetLegacyServiceUri(servicePath), content);
                statusCode = response.StatusCode;

                resultContent = await response.Content.ReadAsStringAsync();
                tracer?.LogDiag(DiagCategory, $"Response received: {statusCode} ({(int) statusCode}), Response:{Environment.NewLine}{resultContent}");
            }
            catch (Exception ex)
            {
                tracer?.LogDiag(DiagCategory, $"Request failed.", ex);
                // Wraps any failure, including one while reading the body, and includes the last
                // known status and whatever body was read.
                throw new TeamFoundationServerException($"Unable to perform legacy Azure DevOps request: {statusCode} ({(int)statusCode}) - {resultContent}", ex);
            }

            // Any status from 300 (Ambiguous) upward, or below 200, is treated as a failure, and
            // the response body goes into the message.
            if (statusCode < HttpStatusCode.OK || statusCode >= HttpStatusCode.Ambiguous)
            {
                throw new TeamFoundationServerException($"Unable to perform legacy Azure DevOps request: {statusCode} ({(int)statusCode}) - {resultContent}");
            }
        }

        private Uri GetLegacyServiceUri(string servicePath)
        {
            var baseUri = this.BaseAddress.ToString();
            // Without a trailing slash, Uri resolution would replace the last path segment; a base
            // ending in /Coll would lose Coll instead of gaining the service path after it.
            if (!baseUri.EndsWith("/"))
            {
                baseUri += "/";
            }

            return new Uri(new Uri(baseUri), servicePath);
        }


        /// <summary>
        /// Declares the xsi namespace on each TestActionResult so the xsi:type attribute resolves.
        /// The step elements reuse the iteration's Id.
        /// </summary>
        private void AddIterationXmlSnippet(StringBuilder xmlBuilder, TestIterationDetailsModel iterationDetail, int testResultId, int testRunId)
        {
            xmlBuilder.AppendLine(
                $@"<TestActionResult xsi:type=""TestIterationResult"" IterationId=""{iterationDetail.Id}"" Outcome=""{GetOutcomeInt(iterationDetail.Outcome)}"" {AddAttribute("DateStarted", iterationDetail.StartedDate)} {AddAttribute("DateCompleted", iterationDetail.CompletedDate)} {AddDurationAttribute("Duration", iterationDetail.DurationInMs)} xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
              <Id TestResultId=""{testResultId}"" TestRunId=""{testRunId}""/>{AddElement("Comment", iterationDetail.Comment)}{AddElement("ErrorMessage", iterationDetail.ErrorMessage)}
            </TestActionResult>");
            // Step results carry their ActionPath and the parent iteration's id, with an
            // ErrorMessage but no Comment.
            foreach (var actionResult in iterationDetail.ActionResults)
            {
                xmlBuilder.AppendLine(
                    $@"<TestActionResult xsi:type=""TestStepResult"" ActionPath=""{actionResult.ActionPath}"" IterationId=""{iterationDetail.Id}"" Outcome=""{GetOutcomeInt(actionResult.Outcome)}"" {AddAttribute("DateStarted", actionResult.StartedDate)} {AddAttribute("DateCompleted", actionResult.CompletedDate)} {AddDurationAttribute("Duration", actionResult.DurationInMs)} xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                  <Id TestResultId=""{testResultId}"" TestRunId=""{testRunId}""/>{AddElement("ErrorMessage", actionResult.ErrorMessage)}
                </TestActionResult>");
            }
        }

        private string AddDurationAttribute(string attributeName, double duration)
        {
            // A zero duration is treated as unset and the attribute is omitted.
            if (duration == 0)
            {
                return String.Empty;
            }
            // Divides by 10000 and then reads back Ticks, which multiplies by 10000; for example,
            // 50000 becomes 5 ms, which gives Ticks 50000.
            var timeSpan = TimeSpan.FromMilliseconds(duration / 10000);
            var timeSpanStr = timeSpan.Ticks.ToString();

            return attributeName + "=\"" + WebUtility.HtmlEncode(timeSpanStr) + "\"";
        }

        private string AddAttribute(string attributeName, DateTime dateTime)
        {
            // DateTime's default value means unset, so no attribute is written.
            if (dateTime == default(DateTime))
            {
                return String.Empty;
            }
            // RoundtripKind keeps the Kind: a UTC value ends in Z, a local value carries its
            // offset, and an unspecified value has no suffix.
            var dateTimeStr = System.Xml.XmlConvert.ToString(dateTime, XmlDateTimeSerializationMode.RoundtripKind);

            return attributeName + "=\"" + WebUtility.HtmlEncode(dateTimeStr) + "\"";
        }

        private string AddElement(string elementName, string value)
        {
            // A null or empty value omits the element entirely rather than writing an empty one.
            if (String.IsNullOrEmpty(value))
            {
                return String.Empty;
            }

            return "<" + elementName + ">" + WebUtility.HtmlEncode(value) + "</" + elementName + ">";
        }

        private int GetOutcomeInt(string outcome)
        {
            // Parses the outcome name case-insensitively into TestOutcome; a null or unrecognised
            // string becomes 0.
            if (!Enum.TryParse(outcome, true, out TestOutcome testOutcome))
            {
                return 0;
            }

            return (int)testOutcome;
        }
    }
}
