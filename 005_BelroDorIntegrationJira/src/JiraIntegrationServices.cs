/*
 * Base class for the Jira integration services of each test case management solution. Subclasses
 * supply test case loading and saving, change detection, relation types and field queries. The
 * base adds shared behaviour on the same API connection: creating empty test cases, loading issues
 * as work items, checking the types of linked issues, resolving fields by name and reading link
 * names from configuration. Issue link types and the field list are fetched from the API only
 * once, on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Integration.Jira.RestApi;
using BelroDor.Integration.Jira.RestApi.Models;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Integration.WorkItemManagement;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.Jira
{
    public abstract class JiraIntegrationServices : IIntegrationServices
    {
        private const string DefaultTestsLinkName = "tests";
        private const string DefaultRelatedLinkName = "related";

        protected readonly IJiraApiConnection _jiraApiConnection;
        protected readonly BelroDorTracer _tracer;
        protected readonly SyncSettings _settings;
        internal IJiraApiConnection JiraApiConnection => _jiraApiConnection;
        private readonly Lazy<IssueLinkTypes> _issueLinkTypes;
        protected IssueLinkTypes IssueLinkTypes => _issueLinkTypes.Value;
        private readonly Lazy<FieldDetails[]> _issueFields;
        protected FieldDetails[] IssueFields => _issueFields.Value;

        public virtual string ApiVersion => $"{_jiraApiConnection.ApiVersion}";

        protected JiraIntegrationServices(IJiraApiConnection jiraApiConnection, BelroDorTracer tracer, SyncSettings settings)
        {
            _jiraApiConnection = jiraApiConnection;
            _tracer = tracer;
            _settings = settings;
            // The method groups bind to the Api object read at this point, and each list is
            // requested at most once per instance and then cached; with Lazy's default mode, an
            // exception from a failed request is cached as well.
            _issueLinkTypes = new Lazy<IssueLinkTypes>(_jiraApiConnection.Api.GetIssueLinkTypes);
            _issueFields = new Lazy<FieldDetails[]>(_jiraApiConnection.Api.GetFields);
        }

        #region IIntegrationServices
        /// <summary>
        /// Empty hook; JiraConnection calls it after authentication, so a subclass can load data
        /// that needs the project id.
        /// </summary>
        public virtual void OnAuthenticated(IRemoteConnection remoteConnection)
        {
        }

        public TestCase InitializeNewTestCase()
        {
            // Empty arrays rather than null, so callers can enumerate the steps and parameters of
            // a new test case directly.
            return new TestCase(TestCaseIdentifier.CreateNew())
            {
                ProjectKey = _settings.RemoteProjectName,
                TestSteps = Array.Empty<TestStepData>(),
                TestCaseParameters = Array.Empty<TestCaseParameters>()
            };
        }

        public abstract TestCase GetTestCase(TestCaseIdentifier testCaseIdentifier);
        public abstract TestCase SaveTestCase(TestCase testCase, string transactionComment);

        public abstract TestCaseChangeInfo GetTestCaseChangeInfo(TestCase testCase, IKeywordParser keywordParser);
        public abstract RelationType[] GetTestCaseRelationTypes();

        /// <summary>
        /// Only work item links that name a TargetType are checked, with one issue request each;
        /// the first mismatch throws and stops the loop.
        /// </summary>
        protected void CheckTargetTypes(IEnumerable<ParsedWorkItemRelation> workItemRelations)
        {
            var targetTypeRelations = workItemRelations.Where(r => r.IsWorkItemLink && r.TargetType != null);
            foreach (var workItemRelation in targetTypeRelations)
            {
                string expectedType = workItemRelation.TargetType;
                GenericWorkItem workItem;
                try
                {
                    workItem = GetWorkItem(workItemRelation.TargetIdentifier);
                }
                catch (BelroDorException e)
                {
                    // A load failure is wrapped with the issue id, so the message names the link
                    // that caused it.
                    throw new BelroDorException(ErrorCode.CannotLoadRelatedIssueForTypeCheck, $"The related issue '#{workItemRelation.TargetIdentifier}' cannot be loaded for type check.", e);
                }

                // Type names compare case-insensitively, so 'story' matches 'Story'.
                if (!expectedType.Equals(workItem.Type, StringComparison.CurrentCultureIgnoreCase))
                {
                    throw new BelroDorException(ErrorCode.DifferentTypeThenExpected, $"The type ('{workItem.Type}') of the linked issue (#{workItemRelation.TargetIdentifier}) is different to the target type of the specified link ('{expectedType}'). Please ensure that the linked issue has the correct type or remove the 'targetType' setting from the link specification.");
                }
            }
        }

        public WorkItemManagement.GenericWorkItem GetWorkItem(WorkItemIdentifier workItemId)
        {
            try
            {
                // Only HttpRequestException is wrapped below; other exceptions from the API pass
                // through unchanged.
                IssueBean issue = _jiraApiConnection.Api.GetIssue(workItemId.GetExistingStringId());
                // The work item keeps the given id, takes its title from the summary and its type
                // from the issue type name, which CheckTargetTypes compares.
                return new WorkItemManagement.GenericWorkItem(workItemId, issue.Fields.Summary, issue.Fields.IssueType.Name);
            }
            catch (HttpRequestException e)
            {
                throw new BelroDorIntegrationException(ErrorCode.CannotLoadWorkItem, e);
            }
        }

        public abstract FieldInformation QueryFieldInformation(string fieldIdOrName);
        #endregion

        protected FieldDetails GetFieldByName(string fieldName)
        {
            return GetFieldByName(IssueFields, fieldName, _jiraApiConnection.ProjectId);
        }

        /// <summary>
        /// Returns null when no field has exactly this name, and the name comparison is
        /// case-sensitive.
        /// </summary>
        internal static FieldDetails GetFieldByName(FieldDetails[] issueFields, string fieldName, string projectId)
        {
            var allProjectFields = issueFields.Where(f => f.Name == fieldName).ToArray();
            // Filtering runs only when the name is duplicated; a single match is returned even if
            // it is scoped to another project.
            if (allProjectFields.Length > 1)
            {
                // Keeps fields that are not project-scoped, plus those scoped to the given
                // project.
                allProjectFields = allProjectFields.Where(f => !(f.Scope != null && f.Scope.Type == FieldScopeType.PROJECT) || f.Scope.Project.Id == projectId).ToArray();
            }

            // Prefers a field that has a scope over one without. Example: 'Steps' exists globally
            // without a scope and also for projects 10 and 20, with projectId '10'; the filter
            // keeps the global field and project 10's field, and project 10's field is returned.
            FieldDetails field = allProjectFields.FirstOrDefault(f => f.Scope != null) ?? allProjectFields.FirstOrDefault();
            return field;
        }

        protected virtual string GetTestsLinkName()
        {
            // Falls back to 'tests' when the Jira configuration or its setting is null.
            return _settings.Configuration.Jira?.TestsLinkName ?? DefaultTestsLinkName;
        }

        protected virtual string GetRelatedLinkName()
        {
            // Falls back to 'related' in the same way.
            return _settings.Configuration.Jira?.RelatedLinkName ?? DefaultRelatedLinkName;
        }

        /// <summary>
        /// The explicit interface members forward to the virtual methods, so subclasses can
        /// override the relation names.
        /// </summary>
        string IIntegrationServices.GetTestsRelationName()
        {
            return GetTestsLinkName();
        }

        string IIntegrationServices.GetRelatedRelationName()
        {
            return GetRelatedLinkName();
        }
    }
}
