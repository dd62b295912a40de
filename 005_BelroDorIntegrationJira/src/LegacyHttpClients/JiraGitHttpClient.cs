/*
 * Implements IGitHttpClient so it can be passed wherever that interface is expected, but both
 * members throw NotImplementedException instead of returning a pull request or URL.
 */
namespace BelroDor.Integration.Jira.LegacyHttpClients
{
    using System;
    using Microsoft.TeamFoundation.SourceControl.WebApi;
    using BelroDor.AzureDevOps.TfsIntegration.Services;

    public class JiraGitHttpClient : IGitHttpClient
    {
        public GitPullRequest GetPullRequestById(int pullRequestId) => throw new NotImplementedException();

        public string GetGitHubPullRequestInternalUrl(string gitHubPullRequestUrl, int workItemId) => throw new NotImplementedException();
    }
}
