/*
 * Client for the V2 API. Create builds an HttpClient for the given base address with the access
 * token as a Bearer authorization header and a JSON Accept header, then wraps it in a connection.
 * That connection's Api exposes the typed calls, of which there is one so far: GetTestCase, which
 * reads a test case by key from "testcases/KEY" relative to the base address.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using BelroDor.Integration.RestApiServices;
using BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models;
using BelroDor.Tracing;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2
{
    public class ZephyrScaleApiV2Connection : RestApiConnection
    {
        public static ZephyrScaleApiV2Connection Create(IBelroDorTracer tracer, string baseAddress, string accessToken)
        {
            var apiHttpClient = new HttpClient();
            apiHttpClient.BaseAddress = new System.Uri(baseAddress);
            apiHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            apiHttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return new ZephyrScaleApiV2Connection(apiHttpClient, tracer);
        }

        public ZephyrScaleApiV2Connection(HttpClient httpClient, IBelroDorTracer tracer) : base(httpClient, tracer)
        {
            Api = new ZephyrScaleApiV2(this);
        }

        protected override string DiagCategory => "JiraHttp";

        public ZephyrScaleApiV2 Api { get; }
    }

    public class ZephyrScaleApiV2
    {
        private readonly ZephyrScaleApiV2Connection _connection;

        public ZephyrScaleApiV2(ZephyrScaleApiV2Connection connection)
        {
            _connection = connection;
        }

        public TestCase GetTestCase(string testCaseKey)
        {
            return
                _connection.ExecuteGet<TestCase>("testcases/" + testCaseKey);
        }

    }

}
