/*
 * Connects to the test management V1 REST API and wraps its endpoints in typed methods. Create
 * builds an HttpClient rooted at the server's /rest/atm/1.0/ path with the authorization header
 * that JiraApiConnection builds from the settings and a JSON Accept header. The connection
 * constructor creates the ZephyrScaleApiV1 facade exposed as Api, which sends every call back
 * through that same connection. Each method but CreateTestRun maps to one GET, POST, PUT or DELETE
 * and returns the deserialized body or the response's ResponseData. CreateTestRun also runs
 * CreateTestRunPatcher right after its POST, and attachments are uploaded as multipart form data.
 */
using System.IO;
using System.Net.Http;
using BelroDor.Integration.RestApiServices;
using BelroDor.Integration.Jira.RestApi;
using BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models;
using BelroDor.Tracing;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1
{
    public class ZephyrScaleApiV1Connection : RestApiConnection, IZephyrScaleApiV1Connection
    {
        public static ZephyrScaleApiV1Connection Create(IBelroDorTracer tracer, SyncSettings settings)
        {
            var apiHttpClient = new HttpClient();
            // The trailing slash makes relative paths such as "testcase/KEY" resolve under
            // rest/atm/1.0/, while paths starting with "/", such as the /rest/tests/1.0 endpoints,
            // resolve from the server root instead.
            apiHttpClient.BaseAddress = new System.Uri(settings.RemoteServerUrl + "/rest/atm/1.0/");
            // Reuses the header that JiraApiConnection produces for these settings with
            // JiraApiVersion.V2.
            apiHttpClient.DefaultRequestHeaders.Authorization = JiraApiConnection.GetAuthorizationHeader(settings, JiraApiVersion.V2);
            apiHttpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            return new ZephyrScaleApiV1Connection(apiHttpClient, tracer);
        }

        public ZephyrScaleApiV1Connection(HttpClient httpClient, IBelroDorTracer tracer) : base(httpClient, tracer)
        {
            // Api holds this connection, so every facade call goes through this HttpClient and
            // tracer.
            Api = new ZephyrScaleApiV1(this);
        }

        /// <summary>
        /// This is the same category that the V2 connection uses.
        /// </summary>
        protected override string DiagCategory => "JiraHttp";

        public ZephyrScaleApiV1 Api { get; }
    }

    public class ZephyrScaleApiV1
    {
        private readonly IZephyrScaleApiV1Connection _connection;

        public ZephyrScaleApiV1(IZephyrScaleApiV1Connection connection)
        {
            _connection = connection;
        }

        public TestCase GetTestCase(string testCaseKey)
        {
            return
                _connection.ExecuteGet<TestCase>("testcase/" + testCaseKey);
        }

        public TestCaseCreateResponse CreateTestCase(TestCase testCaseCreate)
        {
            // Only ResponseData is returned, which is the body deserialized to hold the new key.
            var result = _connection.ExecutePost<TestCaseCreateResponse>("testcase", testCaseCreate);
            return result.ResponseData;
        }

        public void UpdateTestCase(string testCaseKey, TestCase testCaseUpdate)
        {
            _connection.ExecutePut("testcase/" + testCaseKey, testCaseUpdate);
        }

        public void DeleteTestCase(string testCaseKey)
        {
            _connection.ExecuteDelete("testcase/" + testCaseKey);
        }

        /// <summary>
        /// Parameters are appended only when non-null, in the order query, maxResults, startAt,
        /// fields. For example, query "q", maxResults 50, startAt 100 and fields {"key","name"}
        /// give "testcase/search?query=q&amp;maxResults=50&amp;startAt=100&amp;fields=key,name".
        /// </summary>
        public TestCase[] SearchTestCases(string query, int? maxResults = null, int? startAt = null, string[] fields = null)
        {
            // The query is concatenated here without any escaping.
            string queryParams = "query=" + query;

            if (maxResults != null)
                queryParams += $"&maxResults={maxResults}";

            if (startAt != null)
                queryParams += $"&startAt={startAt}";

            if (fields != null)
                queryParams += "&fields=" + string.Join(",", fields);

            return _connection.ExecuteGet<TestCase[]>("testcase/search?" + queryParams);
        }

        /// <summary>
        /// The leading slash makes this a server-root path on the /rest/tests/1.0 API, outside the
        /// atm base, and the project id is inserted as the text given.
        /// </summary>
        public CustomField[] GetCustomTestCaseFields(string projectId)
        {
            return _connection.ExecuteGet<CustomField[]>("/rest/tests/1.0/project/" + projectId + "/customfields/testcase");
        }

        public void CreateCustomField(CustomField customField)
        {
            // The create response is discarded, so the caller gets no key for the new field.
            _connection.ExecutePost<CreateResponse>("customfield", customField);
        }

        public void CreateZephyrScaleProject(string jiraProjectKey, bool enabled = true)
        {
            // The body's field names come from the anonymous type: jiraProjectKey and enabled.
            _connection.ExecutePost("project", new { jiraProjectKey, enabled});
        }

        public TestRun GetTestRun(string testRunKey)
        {
            return _connection.ExecuteGet<TestRun>("testrun/" + testRunKey);
        }

        /// <summary>
        /// Creation takes two steps: the POST creates the run, then the patcher re-applies step
        /// results, version and iteration using the returned key. If the patcher throws, the run
        /// already exists on the server but its key never reaches the caller.
        /// </summary>
        public CreateResponse CreateTestRun(TestRun createTestRun)
        {
            var testRunResponse = _connection.ExecutePost<CreateResponse>("testrun", createTestRun);

            CreateTestRunPatcher.PatchTestRun(_connection, createTestRun, testRunResponse.ResponseData.Key);

            return testRunResponse.ResponseData;
        }

        public void DeleteTestRun(string testRunKey)
        {
            _connection.ExecuteDelete("testrun/" + testRunKey);
        }

        /// <summary>
        /// Uses the same path as CreateTestCaseResult; this method sends a PUT, and that one sends
        /// a POST.
        /// </summary>
        public CreateResponse UpdateTestCaseResult(string testRunKey, string testCaseKey, TestResult testResult)
        {
            return _connection.ExecutePut<CreateResponse>("testrun/" + testRunKey + "/testcase/" + testCaseKey + "/testresult", testResult)
                .ResponseData;
        }

        public CreateResponse CreateTestCaseResult(string testRunKey, string testCaseKey, TestResult testResult)
        {
            var testRunResponse = _connection.ExecutePost<CreateResponse>("testrun/" + testRunKey + "/testcase/" + testCaseKey + "/testresult", testResult);

            return testRunResponse.ResponseData;
        }

        public TestResult[] GetTestRunTestResults(string testRunKey)
        {
            return _connection.ExecuteGet<TestResult[]>("testrun/" + testRunKey + "/testresults");
        }

        public TestRun[] SearchTestRuns(string query, int? maxResults = null, int? startAt = null, string[] fields = null)
        {
            string queryParams = "query=" + query;

            if (maxResults != null)
                queryParams += $"&maxResults={maxResults}";

            if (startAt != null)
                queryParams += $"&startAt={startAt}";

            if (fields != null)
                queryParams += "&fields=" + string.Join(",", fields);

            return _connection.ExecuteGet<TestRun[]>("testrun/search?" + queryParams);
        }

        public TestRunAttachment[] GetTestRunAttachments(string testRunKey)
        {
            return _connection.ExecuteGet<TestRunAttachment[]>("testrun/" + testRunKey + "/attachments");
        }

        /// <summary>
        /// The stream is wrapped rather than copied, so it must stay readable until the request has
        /// been sent.
        /// </summary>
        public CreateResponse CreateTestRunAttachment(string testRunKey, Stream fileContent, string fileName)
        {
            return _connection.ExecutePost<CreateResponse>("testrun/" + testRunKey + "/attachments", CreateAttachmentContent(fileContent, fileName))
                .ResponseData;
        }

        public TestRunAttachment[] GetTestResultAttachments(int testResultId)
        {
            return _connection.ExecuteGet<TestRunAttachment[]>($"testresult/{testResultId}/attachments");
        }

        public CreateResponse CreateTestResultAttachment(int testResultId, Stream fileContent, string fileName)
        {
            return _connection.ExecutePost<CreateResponse>($"testresult/{testResultId}/attachments", CreateAttachmentContent(fileContent, fileName))
                .ResponseData;
        }

        public TestRunAttachment[] GetTestResultStepAttachment(int testResultId, int stepIndex)
        {
            return _connection.ExecuteGet<TestRunAttachment[]>($"testresult/{testResultId}/step/{stepIndex}/attachments");
        }

        public CreateResponse CreateTestResultStepAttachment(int testResultId, int stepIndex, Stream fileContent, string fileName)
        {
            return _connection.ExecutePost<CreateResponse>($"testresult/{testResultId}/step/{stepIndex}/attachments", CreateAttachmentContent(fileContent, fileName))
                .ResponseData;
        }

        /// <summary>
        /// Builds a form with a single part named "file" whose filename is fileName and whose body
        /// streams fileContent.
        /// </summary>
        private MultipartFormDataContent CreateAttachmentContent(Stream fileContent, string fileName)
        {
            var uploadContent =
                new MultipartFormDataContent
                {
                    { new StreamContent(fileContent), "file", fileName }
                };
            return uploadContent;
        }

    }
}
