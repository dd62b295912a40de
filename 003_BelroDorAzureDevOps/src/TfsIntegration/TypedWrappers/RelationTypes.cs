/*
 * Serves the relation types for test cases, fetched once on first use from the integration
 * services, with the service's artifact-link entries replaced by two fixed pull-request types.
 * Lookups by reference name or display name ignore case and return the first match or null. The
 * tests relation can be overridden by a configured relation name.
 */
using System;
using System.Linq;
using BelroDor.AzureDevOps.Integration;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class RelationTypes
    {
        public const string RelationNameAttribute = "name";
        public const string PullRequestTypeName = "Pull Request";
        public const string GitHubPullRequestTypeName = "GitHub Pull Request";
        public const string ArtifactLinkReferenceName = "ArtifactLink";
        public const string AttachedFileReferenceName = "AttachedFile";
        public const string TestsReferenceName = "Microsoft.VSTS.Common.TestedBy-Reverse";
        public const string AttachedFileNameAttribute = "name";
        public const string CommentAttribute = "comment";
        public const string AttachedFileCommentPrefix = "Synched-by-BelroDor:";

        private readonly SyncSettings _settings;
        /// <summary>
        /// Both share the ArtifactLink reference name, and they follow the fetched types in Items,
        /// so a lookup by that reference name returns the plain pull-request type.
        /// </summary>
        private readonly RelationType[] _artifactLinkTypes =
        {
            new RelationType
            {
                Name = PullRequestTypeName,
                ReferenceName = ArtifactLinkReferenceName
            },
            new RelationType
            {
                Name = GitHubPullRequestTypeName,
                ReferenceName = ArtifactLinkReferenceName
            }
        };
        private readonly Lazy<RelationType[]> _itemsAccessor;

        public RelationType[] Items => _itemsAccessor.Value;

        public RelationType AttachedFileRelationType => GetRelationTypeByReferenceName(AttachedFileReferenceName);

        public RelationType TestsRelationType
        {
            get
            {
                // A configured name wins even when no type carries it; the result is then null,
                // with no fallback to the reference-name lookup.
                var testsRelationName = _settings?.Configuration?.ToolSettings.TestsRelationName;
                if (testsRelationName != null)
                {
                    return GetRelationTypeByTypeName(testsRelationName);
                }

                return GetRelationTypeByReferenceName(TestsReferenceName);
            }
        }

        public RelationTypes(IRemoteConnection remoteConnection, SyncSettings settings) : this(remoteConnection.IntegrationServices, settings)
        {
        }

        private RelationTypes(IIntegrationServices integrationServices, SyncSettings settings)
        {
            _settings = settings;
            // Lazy defers the remote call until Items is first read, then caches the array for
            // later reads.
            _itemsAccessor = new Lazy<RelationType[]>(() => integrationServices.GetTestCaseRelationTypes().Where(r => r.ReferenceName != ArtifactLinkReferenceName).Concat(_artifactLinkTypes).ToArray());
        }

        public RelationType GetRelationTypeByReferenceName(string referenceName)
        {
            // Case is ignored, e.g. "attachedfile" finds the AttachedFile type.
            return Items.FirstOrDefault(rt => rt.ReferenceName.Equals(referenceName, StringComparison.InvariantCultureIgnoreCase));
        }

        public RelationType GetRelationTypeByTypeName(string typeName)
        {
            return Items.FirstOrDefault(rt => rt.Name.Equals(typeName, StringComparison.InvariantCultureIgnoreCase));
        }

        public bool IsArtifactLinkName(string typeName)
        {
            // Checks only the two fixed pull-request types, not the fetched list.
            return _artifactLinkTypes.Any(t => t.Name.Equals(typeName, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
