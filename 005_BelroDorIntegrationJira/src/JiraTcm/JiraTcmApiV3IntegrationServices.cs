/*
 * Reads and writes a Jira test case's steps and parameters, which are kept together in one custom
 * field as an ADF document of bullet lists. The base class calls these overrides. ParseSteps reads
 * the field as a JObject, turns it into AdfText and lets BulletListAdfTextStepParser pull out the
 * parameters and the steps. SetStepsAndParameters goes the other way.
 */
using System;
using Newtonsoft.Json.Linq;
using BelroDor.Analyzing;
using BelroDor.Integration.Jira.RestApi.Models;
using BelroDor.Integration.Jira.RestApi.Models.Adf;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Gherkin;
using BelroDor.Tracing;

namespace BelroDor.Integration.Jira.JiraTcm
{
    public class JiraTcmApiV3IntegrationServices : JiraTcmIntegrationServices
    {
        public JiraTcmApiV3IntegrationServices(RestApi.IJiraApiConnection jiraApiConnection, BelroDorTracer tracer, SyncSettings settings, ChangelogTestCaseChangeInfoCalculator changelogTestCaseChangeInfoCalculator) : base(jiraApiConnection, tracer, settings, changelogTestCaseChangeInfoCalculator)
        {
            
        }

        protected override TestStepData[] ParseSteps(IssueBean issue, string customStepsFieldId, out TestCaseParameters[] testCaseParameterValues)
        {
            // The out parameter must be set before the early return, so callers get null
            // parameters when there are no steps.
            testCaseParameterValues = default;

            var stepsFieldValue = issue.Fields.GetAdditionalFieldValue<JObject>(customStepsFieldId);
            var adfStepsValue = AdfText.FromJObject(stepsFieldValue);


            // A missing or unconvertible field gives an empty step array rather than null.
            if (adfStepsValue == null)
                return Array.Empty<TestStepData>();

            testCaseParameterValues = BulletListAdfTextStepParser.ParseTestCaseParameters(adfStepsValue);

            // Step keywords are matched against the default Gherkin keyword set.
            var gherkinDialect = GherkinKeywordParser.Default;
            var steps = BulletListAdfTextStepParser.ParseSteps(adfStepsValue, gherkinDialect);

            return steps;
        }

        

        protected override void SetStepsAndParameters(TestStepData[] steps, TestCaseParameters[] paramValues, IssueUpdate issueUpdateOrCreate, string stepsFieldId)
        {
            // Overwrites the whole field value, so steps and parameters are always written
            // together.
            issueUpdateOrCreate.Fields[stepsFieldId] = BulletListAdfTextStepParser.FormatStepsAndParameters(steps, paramValues);
        }
        
    }
}
