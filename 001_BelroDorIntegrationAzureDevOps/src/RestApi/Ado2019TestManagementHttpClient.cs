using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.Tracing;
using System.Collections.Generic;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public class Ado2019TestManagementHttpClient : AdoTestManagementHttpClient
    {
        /// <summary>
        /// This may be null when the connection cannot provide the SOAP client.
        /// UpdateTestResultsInBatch then falls back to the plain REST update.
        /// </summary>
        protected readonly LegacySoapHttpClient _legacySoapHttpClient;

        // ADO 2019 has a broken API implementation that is causing outcomes to be missing.
        // This can be prevented by limiting the batch size. The batch size is a guess, 1000 may be to much as well.
        protected override int? TestResultBatchSize => 1000;


        public Ado2019TestManagementHttpClient(VssConnection vssConnection, IBelroDorTracer tracer)
            : base(vssConnection, tracer)
        {
            _legacySoapHttpClient = vssConnection.GetClient<LegacySoapHttpClient>();
        }

        /// <summary>
        /// The fields are cleared only on results linked to a test point or test case. Other
        /// results keep their automation details.
        /// </summary>
        public override List<TestCaseResult> AddTestResultsToTestRun(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            // Azure Devops 2019 Add API does not work with iteration details, as it will update the automation details field in the add,
            // this ends up with the test results being stored without the PlanId and SuiteId values, causing the outcome to no be updated in the test run.
            // The Azure DevOps team has confirmed that this will not be fixed in the 2019 version.
            foreach (var testResult in testCaseResults)
            {
                if (testResult.TestPoint != null || testResult.TestCase != null)
                {
                    testResult.TestCaseRevision = 0;
                    testResult.TestCaseTitle = null;
                    testResult.AutomatedTestType = null;
                    testResult.AutomatedTestStorage = null;
                    testResult.AutomatedTestName = null;
                }
            }

            return base.AddTestResultsToTestRun(testCaseResults, teamProjectName, testRunId);
        }

        protected override List<TestCaseResult> UpdateTestResultsInBatch(TestCaseResult[] testCaseResults, string teamProjectName, int testRunId)
        {
            // The SOAP call runs first and stores the iteration and step details. The REST batch
            // update below still runs afterwards and sets the final outcome.
            if (_legacySoapHttpClient != null)
            {
                // Azure Devops, including 2019 versions has a broken REST API that ignores saving iteration details.
                // The final result is correct, but the intermediate steps are not saved.
                // As a workaround call the SOAP API the REST API use to call.
                // The Azure DevOps team has confirmed that this will not be fixed in the 2019 version.

                var updateCount = _legacySoapHttpClient.UpdateTestResultsAsync(testCaseResults, teamProjectName, testRunId, _tracer).Result;
                // The count covers only the results that had iteration details. Results without
                // them are not sent through SOAP.
                _tracer?.LogVerbose($"Updated {updateCount} test results with iterations using SOAP ADO API.");

                // Only the state is meaningful here: the run is set back to InProgress before the
                // REST update runs. The empty strings and nulls fill the remaining constructor
                // arguments.
                UpdateTestRun(new RunUpdateModel(
                    "",
                    "",
                    "",
                    TestRunState.InProgress.ToString(),
                    "",
                    null,
                    "",
                    "",
                    "",
                    null,
                    "",
                    null,
                    TestRunSubstate.None,
                    "",
                    null,
                    null,
                    null,
                    null), teamProjectName, testRunId);
            }
            return base.UpdateTestResultsInBatch(testCaseResults, teamProjectName, testRunId);
        }
    }
}
