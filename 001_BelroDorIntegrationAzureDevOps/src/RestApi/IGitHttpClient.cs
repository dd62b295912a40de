/*
 * Exposes Git pull request operations: getting one by id, and listing a project's pull requests by
 * search criteria with optional comment-length, skip and top values. It also returns URL strings
 * for GitHub pull requests from a repository id, a number or SHA, and a work item id.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.SourceControl.WebApi;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public interface IGitHttpClient
    {
        GitPullRequest GetPullRequestById(int pullRequestId);

        List<GitPullRequest> GetPullRequestsByProject(string teamProjectName, GitPullRequestSearchCriteria searchCriteria, int? maxCommentLength = null, int? skip = null, int? top = null);

        string GetGitHubPullRequestUrl(string repoInternalId, string numberOrSHA, int workItemId);

        string GetGitHubPullRequestInternalUrl(string gitHubPullRequestUrl, string teamProjectName, int? workItemId);
    }
}
