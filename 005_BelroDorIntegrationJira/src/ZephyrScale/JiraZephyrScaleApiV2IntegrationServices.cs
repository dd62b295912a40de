/*
 * Reads test cases through the Zephyr Scale API v2 and converts each into the generic field
 * dictionary and link relations. The connection is built once in the constructor from the
 * configured access token and used directly by GetTestCase. Relations take their names from each
 * link's own type rather than a fixed link name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using BelroDor.Analyzing;
using BelroDor.Configuration.AdvancedConfiguration;
using BelroDor.Integration.Jira.RestApi;
using BelroDor.Integration.Jira.ZephyrScale.RestApiV2;
using BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using TestCase = BelroDor.Integration.TestCaseManagement.TestCase;
using ZephyrScaleTestCase = BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models.TestCase;

#nullable enable
#pragma warning disable CS8632 // nullability

namespace BelroDor.Integration.Jira.ZephyrScale
{
    public partial class JiraZephyrScaleApiV2IntegrationServices : JiraIntegrationServices
    {
        /// <summary>
        /// Created once in the constructor, with the access token taken from the Jira section of
        /// the configuration.
        /// </summary>
        private readonly ZephyrScaleApiV2Connection _zephyrScaleConnection;

        public override string ApiVersion => base.ApiVersion + "/2";

        public JiraZephyrScaleApiV2IntegrationServices(IJiraApiConnection jiraApiConnection, BelroDorTracer tracer, SyncSettings settings) : base(jiraApiConnection, tracer, settings)
        {
            var baseUrl = "https://api.zephyrscale.smartbear.com/v2/";
            var accessToken = settings.Configuration.Jira.ZephyrScaleAccessToken;
            _zephyrScaleConnection = ZephyrScaleApiV2Connection.Create(tracer, baseUrl, accessToken);
        }

        public override TestCase GetTestCase(TestCaseIdentifier testCaseId)
        {
            ZephyrScaleTestCase issue;
            try
            {
                issue = _zephyrScaleConnection.Api.GetTestCase(testCaseId.GetExistingStringId());
            }
            catch (HttpRequestException ex)
            {
                // HTTP failures are rethrown as integration errors; other exception types pass
                // through unchanged.
                throw new BelroDorIntegrationException(ErrorCode.CannotGetZephyrScaleTestCase, ex);
            }

            var fields = new Dictionary<string, object>();
            fields["System.Title"] = issue.Name;
            fields["System.Tags"] = issue.Labels == null ? "" : string.Join(";", issue.Labels);

            fields["__testCaseSteps"] = ParseSteps(issue.TestScript, out var testCaseParameters);
            fields["__testCaseParameters"] = testCaseParameters ?? [];
            // The source version is stored as text only when the custom field exists and holds a
            // non-null value.
            if (issue.CustomFields is not null && issue.CustomFields.TryGetValue("BelroDor-Source-Version", out var realValue) && realValue is not null)
            {
                fields["__testCaseSourceVersion"] = realValue.ToString();
            }

            // Each linked issue becomes a relation named after its link type, indexed by list
            // position, carrying the link's Id under 'LinkId'; a missing Links object or issue
            // list gives no relations.
            var issueLinks = issue.Links?.Issues is null ? [] : issue.Links.Issues.Select((il, index) => new ParsedWorkItemRelation(il.Type.ToString(), GetLinkTargetId(il), il.Type.ToString(), null, index, new Dictionary<string, object>() {{"LinkId", il.Id}}, true)).ToArray();

            var testCase = new TestCase(testCaseId, fields, issueLinks);
            return testCase;
        }

        private TestStepData[]? ParseSteps(TestCaseTestScriptLink? testCaseTestScript, out TestCaseParameters[]? testCaseParameterValues)
        {
            testCaseParameterValues = null;
            return null;
        }

        protected override string GetTestsLinkName()
        {
            return "Tests";
        }
    }
}
