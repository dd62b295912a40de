/*
 * Maps Jira REST operations on issues, fields, issue links, issue types and issue type schemes,
 * the current user and projects onto relative paths sent through one IJiraApiConnection. Each
 * method builds a path and any query string, then hands it to ExecuteGet, ExecutePost, ExecutePut
 * or ExecuteDelete. POST calls that return data unwrap ResponseData from the connection's result.
 * The paths carry no API version segment, so the connection has to resolve them against a base
 * address that already includes it. JiraApiV2 and JiraApiV3 share every call and differ only in
 * the ApiVersion they report.
 */
using System;
using System.Linq;
using BelroDor.Integration.Jira.RestApi.Models;
using BelroDor.Integration.RestApiServices;

namespace BelroDor.Integration.Jira.RestApi
{
    /// <summary>
    /// Holds every request; a subclass only supplies the version number.
    /// </summary>
    public abstract class JiraApi
    {
        public abstract int ApiVersion { get; }

        // ReSharper disable once InconsistentNaming
        protected readonly IJiraApiConnection _connection;

        protected JiraApi(IJiraApiConnection connection)
        {
            _connection = connection;
        }

        public IssueBean GetIssue(string issueKey, string expand = null)
        {
            // A null expand adds nothing, so the path is just "issue/{key}". With "renderedFields"
            // the path becomes "issue/{key}?expand=renderedFields". The value is appended as
            // given.
            string expandClause = expand == null ? "" : $"?expand={expand}";

            return _connection.ExecuteGet<IssueBean>($"issue/{issueKey}" + expandClause);
        }

        public CreatedIssue CreateIssue(IssueUpdate issueCreate)
        {
            return _connection.ExecutePost<CreatedIssue>("issue/", issueCreate).ResponseData;
        }

        public void UpdateIssue(string issueKey, IssueUpdate issueUpdate)
        {
            _connection.ExecutePut($"issue/{issueKey}", issueUpdate);
        }

        public void DeleteIssue(string issueIdOrKey, bool? deleteSubtasks = null)
        {
            // A set flag is formatted by string interpolation, giving "?deleteSubtasks=True" or
            // "?deleteSubtasks=False". Null sends no parameter.
            string paramString = deleteSubtasks == null ? "" : $"?deleteSubtasks={deleteSubtasks}";

            _connection.ExecuteDelete($"issue/{issueIdOrKey}" + paramString);
        }


        public FieldDetails[] GetFields()
        {
            return _connection.ExecuteGet<FieldDetails[]>("field");
        }

        public FieldDetails CreateCustomField(CustomFieldCreate customFieldCreate)
        {
            return _connection.ExecutePost<FieldDetails>("field", customFieldCreate).ResponseData;
        }


        public void CreateIssueLink(IssueLink issueLink)
        {
            _connection.ExecutePost("issueLink", issueLink);
        }

        public void DeleteIssueLink(string linkId)
        {
            _connection.ExecuteDelete("issueLink/" + linkId);
        }

        public IssueLinkTypes GetIssueLinkTypes()
        {
            return _connection.ExecuteGet<IssueLinkTypes>("issueLinkType");
        }

        public IssueLinkType CreateIssueLinkType(IssueLinkType issueLinkType)
        {
            return _connection.ExecutePost<IssueLinkType>("issueLinkType", issueLinkType).ResponseData;
        }

        public SearchResults SearchIssues(string jql, int? maxResults = null, int? startAt = null, string[] fields = null, string expand = null)
        {
            // jql is always the first parameter; each optional part is appended only when given.
            // Example: jql "project=X", maxResults 50, fields ["summary","labels"] gives
            // "search?jql=project=X&maxResults=50&fields=summary,labels".
            string paramString = "jql=" + jql;
            if (maxResults.HasValue) paramString += $"&maxResults={maxResults}";
            if (startAt.HasValue) paramString += $"&startAt={startAt}";
            if (fields != null) paramString += "&fields=" + String.Join(",", fields);
            if (expand != null) paramString += "&expand=" + expand;

            return _connection.ExecuteGet<SearchResults>("search?" + paramString);
        }


        public IssueTypeDetails[] GetAllIssueTypes()
        {
            return _connection.ExecuteGet<IssueTypeDetails[]>("issuetype");
        }

        public IssueTypeDetails CreateIssueType(IssueTypeCreate issueTypeCreate)
        {
            return _connection.ExecutePost<IssueTypeDetails>("issuetype", issueTypeCreate).ResponseData;
        }

        public IssueTypeSchemeList GetAllIssueTypeSchemes(string expand = null)
        {
            var expandString = expand != null ? "?expand=" + expand : "";
            return _connection.ExecuteGet<IssueTypeSchemeList>("issuetypescheme" + expandString);
        }

        public Project[] GetProjectsAssociatedToIssueTypeScheme(string schemeId)
        {
            return _connection.ExecuteGet<Project[]>($"issuetypescheme/{schemeId}/associations");
        }

        public void UpdateIssueTypeScheme(string schemeId, IssueTypeSchemeCreateUpdate issueTypeSchemeUpdate)
        {
            _connection.ExecutePut($"issuetypescheme/{schemeId}", issueTypeSchemeUpdate);
        }

        public Page<IssueTypeSchemeProjects> GetIssueTypeSchemesForProjects(
            string[] projectIds, int? startAt = null, int? maxResults = null)
        {
            // Each id becomes its own projectId parameter, so ["10","11"] gives
            // "projectId=10&projectId=11". projectIds must not be null, because Select is called
            // on it.
            string paramString = string.Join("&", projectIds.Select(pid => "projectId=" + pid));
            if (startAt.HasValue) paramString += $"&startAt={startAt}";
            if (maxResults.HasValue) paramString += $"&maxResults={maxResults}";

            return _connection.ExecuteGet<Page<IssueTypeSchemeProjects>>("issuetypescheme/project?" + paramString);
        }

        public void AddIssueTypesToIssueTypeScheme(string issueTypeSchemeId, string[] issueTypeIds)
        {
            // The request body is the bare array of issue type ids.
            _connection.ExecutePut($"issuetypescheme/{issueTypeSchemeId}/issuetype", issueTypeIds);
        }


        public User GetCurrentUser()
        {
            return _connection.ExecuteGet<User>("myself");
        }

        public Project GetProject(string projectKey)
        {
            return _connection.ExecuteGet<Project>("project/" + projectKey);
        }

        public ProjectIdentifiers CreateProject(ProjectInput projectInput)
        {
            return _connection.ExecutePost<ProjectIdentifiers>("project", projectInput).ResponseData;
        }
    }

    /// <summary>
    /// Reports version 2; every call is inherited unchanged.
    /// </summary>
    public class JiraApiV2 : JiraApi
    {
        public override int ApiVersion => 2;

        public JiraApiV2(IJiraApiConnection connection) : base(connection)
        {
        }
    }

    /// <summary>
    /// Reports version 3; every call is inherited unchanged.
    /// </summary>
    public class JiraApiV3 : JiraApi
    {
        public override int ApiVersion => 3;

        public JiraApiV3(IJiraApiConnection connection) : base(connection)
        {
        }
    }
}
