/*
 * Adjusts the base test-management client for a server that needs results sent in two stages.
 * Before results are added, it clears the revision, the title and the three automated-test fields
 * on each one. When a batch is updated and the connection supplies a LegacySoapHttpClient, it
 * first sends iteration and step details over SOAP and sets the run to InProgress. It then runs
 * the base batch update.
 */
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public class Ado2019TestManagementHttpClient : TfsTestManagementHttpClient
    {
        protected readonly LegacySoapHttpClient _legacySoapHttpClient;

        /// <summary>
        /// Each batch holds at most 1000 results.
        /// </summary>
        protected override int? TestResultBatchSize => 1000;

        public Ado2019TestManagementHttpClient(VssConnection vssConnection, IBelroDorTracer tracer) : base(vssConnection, tracer)
        {
            _legacySoapHttpClient = vssConnection.GetClient<LegacySoapHttpClient>();
        }

        public override List<TestCaseResult> AddTestResultsToTestRun(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            foreach (var result in testCaseResults)
            {
                // unsupported parameter combination with TestCase.Id
                result.TestCaseRevision = 0; 
                // The input objects are changed in place, so callers see these fields cleared
                // after the call returns.
                result.TestCaseTitle = null;
                result.AutomatedTestType = null;
                result.AutomatedTestStorage = null;
                result.AutomatedTestName = null;
            }

            return base.AddTestResultsToTestRun(testCaseResults, teamProjectName, testRunId);
        }

        protected override List<TestCaseResult> UpdateTestResultsInBatch(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            // If the connection gives no SOAP client, iteration and parameter details are not sent
            // and only the base update runs.
            if (_legacySoapHttpClient != null)
            {
                // Blocks on the async SOAP call; the count covers only results that had iteration
                // details.
                var result = _legacySoapHttpClient.UpdateTestResultsAsync(testCaseResults, teamProjectName, testRunId, _tracer).Result;
                _tracer?.LogVerbose($"Updated {result} test results with iterations using SOAP ADO API.");

                // Marks the run InProgress after the SOAP write and before the base REST update.
                UpdateTestRun(new RunUpdateModel("", "", "", "InProgress"), teamProjectName, testRunId);
            }

            return base.UpdateTestResultsInBatch(testCaseResults, teamProjectName, testRunId);
        }
    }
}
