/*
 * Turns the raw relations of an Azure DevOps work item into ParsedWorkItemRelation objects,
 * dropping any that cannot be recognised. ParseRelations walks the item's relation list and hands
 * each entry, with its position, to ParseRelation. ParseRelation sends artifact links and file
 * attachments to dedicated parsers. Every other relation becomes a work item link whose target id
 * is the trailing number of its URL. Relation type names come from the RelationTypes lookup passed
 * to the constructor.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class AdoRelationsParser
    {
        private readonly RelationTypes _relationTypes;

        public AdoRelationsParser(RelationTypes relationTypes)
        {
            _relationTypes = relationTypes;
        }

        /// <summary>
        /// Select passes each relation's zero-based position in workItem.Relations as
        /// relationIndex, so indexes keep counting dropped entries. The result is lazy and
        /// re-parses on each enumeration.
        /// </summary>
        public IEnumerable<ParsedWorkItemRelation> ParseRelations(WorkItem workItem)
        {
            if (workItem.Relations == null)
                return Enumerable.Empty<ParsedWorkItemRelation>();

            return workItem.Relations.Select(ParseRelation).Where(r => r != null);
        }
        
        /// <summary>
        /// Captures the trailing digits of a URL, allowing one final slash: ".../workItems/123/"
        /// yields "123".
        /// </summary>
        private static readonly Regex WorkItemNumberInUrlRe = new Regex(@"(?<id>\d+)\/?$");

        public ParsedWorkItemRelation ParseRelation(WorkItemRelation relation, int relationIndex)
        {
            if (relation.Rel == "ArtifactLink")
                return ParseArtifactLink(relation, relationIndex);

            if (relation.Rel == "AttachedFile")
                return ParseAttachedFile(relation, relationIndex);

            // A link whose URL does not end in digits cannot name a target work item, so it yields
            // null and ParseRelations drops it.
            var match = WorkItemNumberInUrlRe.Match(relation.Url);
            if (!match.Success)
                return null;

            var remoteId = GenericWorkItemIdentifier.CreateExisting(match.Groups["id"].Value);

            // A relation whose reference name is unknown to RelationTypes is also dropped instead
            // of being given a made-up name.
            var relationType = _relationTypes.GetRelationTypeByReferenceName(relation.Rel);
            if (relationType == null)
                return null;

            return new ParsedWorkItemRelation(relationType.Name, remoteId, relationType.ReferenceName, relation.Url, relationIndex, relation.Attributes);
        }

        /// <summary>
        /// Only pull request links are kept, either Azure Repos ("/Git/PullRequestId/") or GitHub
        /// ("/GitHub/PullRequest/"), and the pull request number becomes the relation's identifier.
        /// Any other artifact link returns null.
        /// </summary>
        private ParsedWorkItemRelation ParseArtifactLink(WorkItemRelation relation, int relationIndex)
        {
            // Falls back to "Artifact Link" when the relation has no "name" attribute.
            var name = ParsedWorkItemRelation.GetAttributeValue(relation.Attributes, "name", "Artifact Link");
            // The hex, dash and percent run matches the encoded repository part, and the separator
            // may be "/" or "%2F". For ".../Git/PullRequestId/ab12%2Fcd34%2F42", backtracking
            // leaves "42" as the id. A number too large for int fails TryParse and falls through
            // to the GitHub check.
            var prMatch = Regex.Match(relation.Url, @"\/Git\/PullRequestId\/[\da-f\-%]+(\/|%2F)(?<id>\d+)\/?$", RegexOptions.IgnoreCase);
            if (prMatch.Success && int.TryParse(prMatch.Groups["id"].Value, out var pullRequestId))
            {
                return new ParsedWorkItemRelation(name, GenericWorkItemIdentifier.CreateExistingFromNumericId(pullRequestId), "ArtifactLink", relation.Url, relationIndex, relation.Attributes);
            }

            var ghMatch = Regex.Match(relation.Url, @"\/GitHub\/PullRequest\/[\da-f\-%]+(\/|%2F)(?<id>\d+)\/?$", RegexOptions.IgnoreCase);
            if (ghMatch.Success && int.TryParse(ghMatch.Groups["id"].Value, out var pullRequestId2))
            {
                return new ParsedWorkItemRelation(name, GenericWorkItemIdentifier.CreateExistingFromNumericId(pullRequestId2), "ArtifactLink", relation.Url, relationIndex, relation.Attributes);
            }

            return null;
        }

        /// <summary>
        /// Attachments have no target work item, so this uses the constructor that takes only the
        /// URL. The type must still be known to RelationTypes.
        /// </summary>
        private ParsedWorkItemRelation ParseAttachedFile(WorkItemRelation relation, int relationIndex)
        {
            var relationType = _relationTypes.GetRelationTypeByReferenceName(relation.Rel);
            if (relationType == null)
                return null;

            return new ParsedWorkItemRelation(relationType.Name, relation.Url, relationType.ReferenceName, relationIndex, relation.Attributes);
        }
    }
}
