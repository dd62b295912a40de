/*
 * Jira test case management integration in which the steps field holds a plain string. Reading and
 * writing both go through the injected WikiMarkupGherkinStepParser, and the rest of the work is
 * done by the JiraTcmIntegrationServices base class.
 */
using System;
using BelroDor.Integration.Jira.JiraStepSyntaxProvider;
using BelroDor.Integration.Jira.RestApi;
using BelroDor.Integration.Jira.RestApi.Models;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Tracing;

namespace BelroDor.Integration.Jira.JiraTcm;

public class JiraTcmApiV2IntegrationServices : JiraTcmIntegrationServices
{
    private readonly WikiMarkupGherkinStepParser _gherkinStepParser;

    public JiraTcmApiV2IntegrationServices(IJiraApiConnection jiraApiConnection, BelroDorTracer tracer, SyncSettings settings, ChangelogTestCaseChangeInfoCalculator changelogTestCaseChangeInfoCalculator, WikiMarkupGherkinStepParser gherkinStepParser) : base(jiraApiConnection, tracer, settings, changelogTestCaseChangeInfoCalculator)
    {
        _gherkinStepParser = gherkinStepParser;
    }

    protected override TestStepData[] ParseSteps(IssueBean issue, string stepsFieldId, out TestCaseParameters[] testCaseParameterValues)
    {
        // Parameters stay null when the field is missing or empty, so callers get no parameter set
        // rather than an empty one.
        testCaseParameterValues = null;

        string stepsValue = issue.Fields.GetAdditionalFieldValue<string>(stepsFieldId);
        if (string.IsNullOrEmpty(stepsValue))
            return Array.Empty<TestStepData>();

        return _gherkinStepParser.ParseSteps(stepsValue, out testCaseParameterValues);
    }

    protected override void SetStepsAndParameters(TestStepData[] testCaseTestSteps, TestCaseParameters[] testCaseTestCaseParameters, IssueUpdate issueUpdateOrCreate, string stepsFieldId)
    {
        // Steps and parameters are rendered together into one text value that replaces the field's
        // whole content.
        issueUpdateOrCreate.Fields[stepsFieldId] = _gherkinStepParser.GetGherkinText(testCaseTestSteps, testCaseTestCaseParameters);
    }
}
