/*
 * Turns the raw relation list of an Azure DevOps work item into ParsedWorkItemRelation objects and
 * drops relations it does not track. ParseRelation dispatches on the relation's Rel value.
 * Artifact links become pull-request references, and attached files and hyperlinks keep their URL.
 * Every other kind must both end in an id-like URL segment and have a known relation type. GitHub
 * pull-request links need a call through the remote connection to resolve their URL, and a failure
 * there drops only that link.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.Integration.AzureDevOps
{
    public class AdoRelationsParser
    {
        /// <summary>
        /// Captures the last path segment made of word characters or hyphens, ignoring one trailing
        /// slash; for ".../workItems/42/" the id is "42".
        /// </summary>
        private static readonly Regex WorkItemNumberInUrlRe = new Regex(@"(?<id>[\w-]+)\/?$");

        public const string HyperlinkTypeName = "Hyperlink";
        private readonly RelationTypes _relationTypes;
        private readonly BelroDorTracer _tracer;

        public AdoRelationsParser(RelationTypes relationTypes, BelroDorTracer tracer)
        {
            _relationTypes = relationTypes;
            _tracer = tracer;
        }

        public IEnumerable<ParsedWorkItemRelation> ParseRelations(WorkItem workItem)
        {
            if (workItem.Relations == null)
                return Enumerable.Empty<ParsedWorkItemRelation>();

            // The index comes from Select before filtering, so each kept relation records its
            // position in the original list. Results are lazy, so parsing, including any GitHub
            // lookups, happens only when the sequence is enumerated.
            return workItem.Relations.Select((relation, i) => ParseRelation(relation, i, workItem.Id.Value)).Where(r => r != null);
        }

        internal static bool TryParseWorkItemIdFromUrl(string url, out WorkItemIdentifier workItemId)
        {
            workItemId = null;
            var match = WorkItemNumberInUrlRe.Match(url);
            if (!match.Success)
                return false;

            workItemId = GenericWorkItemIdentifier.CreateExisting(match.Groups["id"].Value);
            return true;
        }

        public ParsedWorkItemRelation ParseRelation(WorkItemRelation relation, int relationIndex, int workItemId)
        {
            // Rel is compared ordinally and case-sensitively, and the three named kinds are
            // checked before the generic URL parsing.
            if (relation.Rel == "ArtifactLink")
                return ParseArtifactLink(relation, relationIndex, workItemId);

            if (relation.Rel == "AttachedFile")
                return ParseAttachedFile(relation, relationIndex);

            if (relation.Rel == HyperlinkTypeName)
                return ParseHyperlink(relation, relationIndex);

            if (!TryParseWorkItemIdFromUrl(relation.Url, out var workItemIdentifier))
                return null;

            var relationType = _relationTypes.GetRelationTypeByReferenceNameOrNull(relation.Rel);
            if (relationType == null) // do not track other relations
                return null;

            return new ParsedWorkItemRelation(relationType.Name, workItemIdentifier, relationType.ReferenceName, relation.Url, relationIndex: relationIndex, relation.Attributes);
        }

        private ParsedWorkItemRelation ParseHyperlink(WorkItemRelation relation, int relationIndex)
        {
            var relationType = _relationTypes.GetRelationTypeByReferenceName(relation.Rel);
            // The whole URL serves as the relation's identifier, not a parsed id.
            var url = GenericWorkItemIdentifier.CreateExistingFromStringId(relation.Url);
            return new ParsedWorkItemRelation(relationType.Name, url, relationType.ReferenceName, relation.Url, relationIndex: relationIndex, relation.Attributes);
        }

        private ParsedWorkItemRelation ParseArtifactLink(WorkItemRelation relation, int relationIndex, int workItemId)
        {
            // Falls back to "Artifact Link" when the relation has no name attribute.
            var linkName = ParsedWorkItemRelation.GetAttributeValue(relation.Attributes, "name", "Artifact Link");

            // Matches Azure Repos links whose last segment, after a slash or an encoded slash
            // (%2F), is the numeric PR id; for example, ".../Git/PullRequestId/ab12%2Fcd34%2F57"
            // gives 57.
            var matchAdoArtifactLink = Regex.Match(relation.Url, @"\/Git\/PullRequestId\/[\da-f\-%]+(\/|%2F)(?<id>\d+)\/?$", RegexOptions.IgnoreCase);
            if (matchAdoArtifactLink.Success && int.TryParse(matchAdoArtifactLink.Groups["id"].Value, out var adoPrId))
                return new ParsedWorkItemRelation(linkName, GenericWorkItemIdentifier.CreateExistingFromNumericId(adoPrId), "ArtifactLink", relation.Url, relationIndex: relationIndex, relation.Attributes);
            
            var matchGitHubArtifactLink = Regex.Match(relation.Url, @"\/GitHub\/PullRequest\/(?<repoInternalId>[\da-f\-%]+)(\/|%2F)(?<id>\d+)\/?$", RegexOptions.IgnoreCase);
            if (matchGitHubArtifactLink.Success)
            {
                var gitHubPrId = matchGitHubArtifactLink.Groups["id"].Value;
                var gitHubRepoInternalId = matchGitHubArtifactLink.Groups["repoInternalId"].Value;
                // A GitHub link is kept only if the server resolves it to a PR URL, which then
                // becomes the identifier. A link that matches neither pattern gives null.
                if (GetGitHubPullRequestUrl(workItemId, gitHubRepoInternalId, gitHubPrId, out var gitHubPrUrl))
                    return new ParsedWorkItemRelation(linkName, GenericWorkItemIdentifier.CreateExistingFromStringId(gitHubPrUrl), "ArtifactLink", relation.Url, relationIndex: relationIndex, relation.Attributes);
            }

            return null;
        }

        private bool GetGitHubPullRequestUrl(int workItemId, string repoInternalId, string gitHubPrId, out string gitHubPrUrl)
        {
            try
            {
                var gitHttpClient = ((IAdoConnection)_relationTypes.RemoteConnection).GetGitHttpClient();
                gitHubPrUrl = gitHttpClient.GetGitHubPullRequestUrl(repoInternalId, gitHubPrId, workItemId);
                return true;
            }
            catch (System.Exception exception)
            {
                // Errors are logged verbosely and not rethrown, so one unresolvable link does not
                // stop parsing of the others.
                _tracer.LogVerbose("Unable to recognize GitHub PR link.", exception);
                gitHubPrUrl = null;
                return false;
            }
        }

        private ParsedWorkItemRelation ParseAttachedFile(WorkItemRelation relation, int relationIndex)
        {
            var relationType = _relationTypes.GetRelationTypeByReferenceNameOrNull(relation.Rel);
            if (relationType == null) // do not track other relations
                return null;

            // The attachment URL itself is given as the identifier.
            return new ParsedWorkItemRelation(relationType.Name, relation.Url, relationType.ReferenceName, relationIndex: relationIndex, relation.Attributes);
        }
    }
}
