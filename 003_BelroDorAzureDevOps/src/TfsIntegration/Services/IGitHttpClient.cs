using Microsoft.TeamFoundation.SourceControl.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    /// <summary>
    /// GitHttpClient interface
    /// </summary>
    public interface IGitHttpClient
    {
        /// <summary>
        /// Retrieves a particular pull request.
        /// </summary>
        /// <param name="pullRequestId">The ID of the pull request to retrieve.</param>
        /// <returns>A pull request.</returns>
        GitPullRequest GetPullRequestById(int pullRequestId);

        /// <summary>
        /// Gets a GitHub pull request url based on the Azure DevOps pull request url.
        /// It uses the GitHub connection string from a configured service endpoint and the pull request source branch name
        /// to construct the github link.
        /// </summary>
        /// <param name="gitHubPullRequestUrl">Pull request url in Azure DevOps.</param>
        /// <param name="workItemId">The work item Id to which the pull request is linked.</param>
        /// <returns>The url of the pull request in GitHub.</returns>
        string GetGitHubPullRequestInternalUrl(string gitHubPullRequestUrl, int workItemId);
    }
}
