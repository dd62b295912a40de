/*
 * Wraps the Git REST client and adds a small hand-written client for the contribution
 * data-provider endpoint. GetGitHubPullRequestInternalUrl posts a query naming the GitHub link
 * provider, the pull request URL and a work item id, then reads the provider's first resolved
 * link. From that link it builds a vstfs artifact URI of the form used to link work items to
 * GitHub pull requests. All calls block on .Result. The nested private classes exist only to shape
 * the JSON request and response for that one query.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public class TfsGitHttpClient : IGitHttpClient
    {
        private readonly GitHttpClient _gitHttpClient;
        /// <summary>
        /// Also created from the connection, for the GitHub link lookup.
        /// </summary>
        private readonly ContributionHttpClient _contributionHttpClient;

        /// <summary>
        /// Gives callers the underlying client for Git operations this wrapper does not expose.
        /// </summary>
        public GitHttpClient AsNative()
        {
            return _gitHttpClient;
        }

        public TfsGitHttpClient(VssConnection vssConnection) : this(vssConnection.GetClient<GitHttpClient>())
        {
            _contributionHttpClient = vssConnection.GetClient<ContributionHttpClient>();
        }

        public TfsGitHttpClient(GitHttpClient gitHttpClient)
        {
            _gitHttpClient = gitHttpClient;
        }

        public GitPullRequest GetPullRequestById(int pullRequestId)
        {
            return _gitHttpClient.GetPullRequestByIdAsync(pullRequestId).Result;
        }

        /// <summary>
        /// The provider is keyed by contributionId in both request and response, so the same
        /// constant selects the query target and reads its answer.
        /// </summary>
        public string GetGitHubPullRequestInternalUrl(string gitHubPullRequestUrl, int workItemId)
        {
            const string contributionId = "ms.vss-work-web.github-link-data-provider";
            var query = new ContributionDataProviderQuery
            {
                contributionIds = new[] { contributionId },
                context = new ContributionDataProviderQueryContext
                {
                    properties = new ContributionDataProviderQueryContextProperties
                    {
                        urls = new[] {gitHubPullRequestUrl},
                        workItemId = workItemId
                    }
                }
            };
            var queryResult = _contributionHttpClient.QueryContributionDataProvider(query).Result;
            // No data for the provider id usually means no GitHub connection answered, so this is
            // reported as a configuration problem.
            if (queryResult?.data == null || !queryResult.data.TryGetValue(contributionId, out var providerData))
            {
                throw new BelroDorException(
                    $"Unable to retrieve GitHub pull request link from the provider. Check if GitHub connection is configured.");
            }

            // Only the first resolved link is used; a link without a providerKey counts as
            // unresolved, and the service's own errorMessage, if any, is appended.
            var resolvedLink = providerData?.resolvedLinkItems?.FirstOrDefault();
            if (resolvedLink == null || string.IsNullOrEmpty(resolvedLink.providerKey))
            {
                var contributionError = resolvedLink?.errorMessage ?? "";
                throw new BelroDorException($"Unable to retrieve GitHub pull request: {gitHubPullRequestUrl}. {contributionError}");
            }

            return $"vstfs:///GitHub/PullRequest/{resolvedLink.repoInternalId}%2F{resolvedLink.numberOrSHA}";
        }

        #region Artifacts/Contribution HttpClient (returns github link info)

#pragma warning disable IDE1006 // Naming Styles
        private class ContributionDataProviderQuery
        {
            public string[] contributionIds { get; set; }
            public ContributionDataProviderQueryContext context { get; set; }
        }

        private class ContributionDataProviderQueryContext
        {
            public ContributionDataProviderQueryContextProperties properties { get; set; }
        }

        private class ContributionDataProviderQueryContextProperties
        {
            public string[] urls { get; set; }
            public int workItemId { get; set; }
        }

        /// <summary>
        /// Only providerKey, errorMessage, repoInternalId and numberOrSHA are read; url and
        /// itemType are deserialized but unused here.
        /// </summary>
        private class ContributionDataProviderResolvedLink
        {
            public string providerKey { get; set; }
            public string errorMessage { get; set; }
            public string url { get; set; }
            public string itemType { get; set; }
            public string repoInternalId { get; set; }
            public string numberOrSHA { get; set; }
        }

        private class ContributionDataProviderQueryResult
        {
            public Dictionary<string, ContributionDataProviderQueryResultData> data { get; set; }
        }

        private class ContributionDataProviderQueryResultData
        {
            public ContributionDataProviderResolvedLink[] resolvedLinkItems { get; set; }
        }
#pragma warning restore IDE1006 // Naming Styles

        /// <summary>
        /// A minimal VssHttpClientBase subclass; the constructors forward to the base unchanged so
        /// the connection can create it like any other REST client.
        /// </summary>
        private class ContributionHttpClient : VssHttpClientBase
        {
            public ContributionHttpClient(System.Uri baseUrl, Microsoft.VisualStudio.Services.Common.VssCredentials credentials) : base(baseUrl, credentials)
            {
            }

            public ContributionHttpClient(System.Uri baseUrl, Microsoft.VisualStudio.Services.Common.VssCredentials credentials, Microsoft.VisualStudio.Services.Common.VssHttpRequestSettings settings) : base(baseUrl, credentials, settings)
            {
            }

            public ContributionHttpClient(System.Uri baseUrl, Microsoft.VisualStudio.Services.Common.VssCredentials credentials, params DelegatingHandler[] handlers) : base(baseUrl, credentials, handlers)
            {
            }

            public ContributionHttpClient(System.Uri baseUrl, Microsoft.VisualStudio.Services.Common.VssCredentials credentials, Microsoft.VisualStudio.Services.Common.VssHttpRequestSettings settings, params DelegatingHandler[] handlers) : base(baseUrl, credentials, settings, handlers)
            {
            }

            public ContributionHttpClient(System.Uri baseUrl, HttpMessageHandler pipeline, bool disposeHandler) : base(baseUrl, pipeline, disposeHandler)
            {
            }
            
            public async Task<ContributionDataProviderQueryResult> QueryContributionDataProvider(
            ContributionDataProviderQuery query,
            object userState = null,
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
            {
                // The query is sent as a JSON body using the Azure DevOps JSON formatter.
                var content = new ObjectContent<ContributionDataProviderQuery>(query,
            new VssJsonMediaTypeFormatter(true), "application/json");
                // A POST to the resource identified by the location Guid, with no route values,
                // requesting API version 7.1 with resource version 1.
                return await SendAsync<ContributionDataProviderQueryResult>(new HttpMethod("POST"), new System.Guid("738368db-35ee-4b85-9f94-77ed34af2b0d"), new {  }, new ApiResourceVersion(7.1, 1), content, null, userState, cancellationToken);
            }
        }
        #endregion
    }
}
