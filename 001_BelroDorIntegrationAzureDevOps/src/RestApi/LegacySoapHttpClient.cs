/*
 * Writes iteration and step outcomes of existing test results through the older SOAP test
 * management web service instead of the REST API. Ado2019TestManagementHttpClient gets this client
 * from its VssConnection and, in its batch update override, waits on UpdateTestResultsAsync before
 * its own REST update. UpdateTestResultsAsync builds one SOAP envelope by string concatenation,
 * with AddIterationXmlSnippet and the small Add* helpers, then hands it to
 * ExecuteLegacySoapRequest. That method posts it to a path resolved against the client's
 * BaseAddress and turns transport errors and non-2xx answers into TeamFoundationServerException.
 */
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.Tracing;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public class LegacySoapHttpClient : VssHttpClientBase
    {
        /// <summary>
        /// The constructors only forward to the matching VssHttpClientBase constructors, so the
        /// client can be created through VssConnection.GetClient.
        /// </summary>
        public LegacySoapHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        public LegacySoapHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings) : base(baseUrl, credentials, settings)
        {
        }

        public LegacySoapHttpClient(Uri baseUrl, VssCredentials credentials, params DelegatingHandler[] handlers) : base(baseUrl, credentials, handlers)
        {
        }

        public LegacySoapHttpClient(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings, params DelegatingHandler[] handlers) : base(baseUrl, credentials, settings, handlers)
        {
        }

        public LegacySoapHttpClient(Uri baseUrl, HttpMessageHandler pipeline, bool disposeHandler) : base(baseUrl, pipeline, disposeHandler)
        {
        }

        /// <summary>
        /// Returns how many results were put into the request. A result is only counted when it has
        /// at least one iteration detail.
        /// </summary>
        public async Task<int> UpdateTestResultsAsync(TestCaseResult[] testCaseResults, string projectName, int testRunId, IBelroDorTracer tracer = null)
        {
            var xmlBuilder = new StringBuilder();
            // The envelope is opened even when no result qualifies; it is then built but never
            // sent.
            xmlBuilder.AppendLine($@"<s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"">
                  <s:Body>
                    <UpdateTestResults xmlns=""http://schemas.microsoft.com/TeamFoundation/2010/07/TCM/TestManagement/01"">
                      <requests>");

            int counter = 0;
            foreach (var testCaseResult in testCaseResults)
            {
                // Results without iteration details are skipped entirely, so they get no
                // ResultUpdateRequest element.
                if (testCaseResult.IterationDetails == null || !testCaseResult.IterationDetails.Any())
                    continue;

                counter++;

                xmlBuilder.AppendLine($@"<ResultUpdateRequest TestResultId=""{testCaseResult.Id}"" TestRunId=""{testRunId}"">
                          <ActionResults>");
                // Every iteration and its step results go into the one ActionResults list of the
                // result, as flat sibling elements.
                foreach (var iterationDetail in testCaseResult.IterationDetails)
                {
                    AddIterationXmlSnippet(xmlBuilder, iterationDetail, testCaseResult.Id, testRunId);
                }
                xmlBuilder.AppendLine($"</ActionResults>");

                // The Parameters element is only written when at least one iteration has
                // parameters. Parameters of all iterations of a result are collected into that one
                // element.
                if (testCaseResult.IterationDetails.Any(i => i.Parameters != null && i.Parameters.Any()))
                {
                    xmlBuilder.AppendLine($"<Parameters>");
                    foreach (var iterationDetails in testCaseResult.IterationDetails)
                    {
                        if (iterationDetails.Parameters != null && iterationDetails.Parameters.Any())
                        {
                            foreach (var param in iterationDetails.Parameters)
                            {
                                // The parameter name is HTML-encoded, and the value goes into
                                // Expected as the Base64 text of the bytes from
                                // TestResultParameterModel.ValueToBytes.
                                xmlBuilder.AppendLine($@"<TestResultParameter TestResultId=""{testCaseResult.Id}"" TestRunId=""{testRunId}"" IterationId=""{param.IterationId}"" ActionPath=""{param.ActionPath}"" ParameterName=""{WebUtility.HtmlEncode(param.ParameterName)}"">
                                <Expected>{Convert.ToBase64String(TestResultParameterModel.ValueToBytes(param.Value))}</Expected>
                            </TestResultParameter>");
                            }
                        }
                    }
                    xmlBuilder.AppendLine($"</Parameters>");
                }

                xmlBuilder.AppendLine($@"<TestCaseResult>
                            <Id TestResultId=""{testCaseResult.Id}"" TestRunId=""{testRunId}""/>
                          </TestCaseResult>
                        </ResultUpdateRequest>");
            }

            // The project name is HTML-encoded so that characters such as & or < cannot break the
            // XML.
            xmlBuilder.AppendLine(@"</requests>
                      <projectName>" + WebUtility.HtmlEncode(projectName) + @"</projectName>
                    </UpdateTestResults>
                  </s:Body>
                </s:Envelope>");
            var xml = xmlBuilder.ToString();

            // With a count of zero no HTTP call is made, and the caller still gets 0.
            if (counter > 0)
                await ExecuteLegacySoapTestManagementRequest(xml, tracer);

            return counter;
        }

        private async Task ExecuteLegacySoapTestManagementRequest(string xml, IBelroDorTracer tracer)
        {
            await ExecuteLegacySoapRequest(xml, "TestManagement/v2.0/TestManagementWebService3.asmx", tracer);
        }

        /// <summary>
        /// Logs the whole request and response as diagnostics, and throws
        /// TeamFoundationServerException on any failure.
        /// </summary>
        private async Task ExecuteLegacySoapRequest(string xml, string servicePath, IBelroDorTracer tracer)
        {
            tracer?.LogDiag("AdoSoap", "ExecuteLegacySoapRequest to '" + servicePath + "':" + Environment.NewLine + xml);
            var resultContent = "";
            // These defaults show up in the error message when the post throws before a response
            // exists, e.g. "InternalServerError (500) - " with empty content.
            var statusCode = HttpStatusCode.InternalServerError;
            try
            {
                var stringContent = new StringContent(xml, System.Text.Encoding.UTF8, "application/soap+xml");
                var responseMessage = await Client.PostAsync(GetLegacyServiceUri(servicePath), stringContent);
                statusCode = responseMessage.StatusCode;
                resultContent = await responseMessage.Content.ReadAsStringAsync();
                tracer?.LogDiag("AdoSoap", $"Response received: {statusCode} ({(int)statusCode}), Response:{Environment.NewLine}{resultContent}");
            }
            catch (Exception ex)
            {
                tracer?.LogDiag("AdoSoap", "Request failed.", ex);
                throw new TeamFoundationServerException($"Unable to perform legacy Azure DevOps request: {statusCode} ({(int)statusCode}) - {resultContent}", ex);
            }

            // Only 2xx codes count as success: below OK (200) or from Ambiguous (300) up, the
            // response body is put into the exception. This check sits outside the try, so the
            // exception is not wrapped a second time.
            if (statusCode < HttpStatusCode.OK || statusCode >= HttpStatusCode.Ambiguous)
                throw new TeamFoundationServerException($"Unable to perform legacy Azure DevOps request: {statusCode} ({(int)statusCode}) - {resultContent}");
        }

        private Uri GetLegacyServiceUri(string servicePath)
        {
            var uriStr = BaseAddress.ToString();
            // Without the trailing slash, resolving the relative path would replace the last
            // segment of the base. For a base ending in "tfs/Coll" that would give
            // "tfs/TestManagement/…" instead of "tfs/Coll/TestManagement/…".
            if (!uriStr.EndsWith("/"))
                uriStr += "/";

            return new Uri(new Uri(uriStr), servicePath);
        }

        private void AddIterationXmlSnippet(StringBuilder xmlBuilder, TestIterationDetailsModel iterationDetail, int testResultId, int testRunId)
        {
            // Writes one TestIterationResult element for the iteration, then one TestStepResult
            // element per action result. Each element carries an Id child with the result and run
            // ids, and each optional attribute or element is left out when its helper returns an
            // empty string.
            xmlBuilder.AppendLine($@"<TestActionResult xsi:type=""TestIterationResult"" IterationId=""{iterationDetail.Id}"" Outcome=""{GetOutcomeInt(iterationDetail.Outcome)}"" {AddAttribute("DateStarted", iterationDetail.StartedDate)} {AddAttribute("DateCompleted", iterationDetail.CompletedDate)} {AddDurationAttribute("Duration", iterationDetail.DurationInMs)} xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
              <Id TestResultId=""{testResultId}"" TestRunId=""{testRunId}""/>{AddElement("Comment", iterationDetail.Comment)}{AddElement("ErrorMessage", iterationDetail.ErrorMessage)}
            </TestActionResult>");

            foreach (var actionResult in iterationDetail.ActionResults)
            {
                xmlBuilder.AppendLine($@"<TestActionResult xsi:type=""TestStepResult"" ActionPath=""{actionResult.ActionPath}"" IterationId=""{iterationDetail.Id}"" Outcome=""{GetOutcomeInt(actionResult.Outcome)}"" {AddAttribute("DateStarted", actionResult.StartedDate)} {AddAttribute("DateCompleted", actionResult.CompletedDate)} {AddDurationAttribute("Duration", actionResult.DurationInMs)} xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                  <Id TestResultId=""{testResultId}"" TestRunId=""{testRunId}""/>{AddElement("ErrorMessage", actionResult.ErrorMessage)}
                </TestActionResult>");
            }
        }

        private string AddDurationAttribute(string attributeName, double duration)
        {
            // A zero duration gives no attribute. Otherwise, for example, 50000 becomes 5 ms,
            // which is 50000 ticks, so the attribute reads Duration="50000".
            if (duration == 0)
                return string.Empty;

            var timeSpan = TimeSpan.FromMilliseconds(duration / 10000.0);
            var durationStr = timeSpan.Ticks.ToString();
            return attributeName + "=\"" + WebUtility.HtmlEncode(durationStr) + "\"";
        }

        private string AddAttribute(string attributeName, DateTime dateTime)
        {
            // DateTime.MinValue is treated as unset and gives no attribute. RoundtripKind keeps
            // the DateTimeKind, so UTC values end in "Z".
            if (dateTime == DateTime.MinValue)
                return string.Empty;

            var str = XmlConvert.ToString(dateTime, XmlDateTimeSerializationMode.RoundtripKind);
            return attributeName + "=\"" + WebUtility.HtmlEncode(str) + "\"";
        }

        private string AddElement(string elementName, string value)
        {
            // Null or empty text gives no element at all, instead of an empty element.
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return "<" + elementName + ">" + WebUtility.HtmlEncode(value) + "</" + elementName + ">";
        }

        private int GetOutcomeInt(string outcome)
        {
            // The outcome name is matched case-insensitively against TestOutcome. A null or
            // unknown outcome gives 0.
            if (!Enum.TryParse(outcome, true, out TestOutcome testOutcome))
                return 0;
            
            return (int)testOutcome;
        }
    }
}
