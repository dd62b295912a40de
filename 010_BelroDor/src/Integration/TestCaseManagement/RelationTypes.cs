/*
 * Resolves relation types for a remote connection, loading the list once on first use and then
 * caching it. The server's list is taken with any ArtifactLink entries dropped, and two locally
 * defined pull request types are appended. The tests and related relation types are each fetched
 * once as a descriptor from the server. Each descriptor is matched first as a type name and then
 * as a reference name. All name lookups ignore case.
 */
using System;
using System.Linq;
using BelroDor.Utils;

namespace BelroDor.Integration.TestCaseManagement
{
    public class RelationTypes
    {
        public const string RelationNameAttribute = "name";
        public const string PullRequestTypeName = "Pull Request";
        public const string GitHubPullRequestTypeName = "GitHub Pull Request";
        public const string ArtifactLinkReferenceName = "ArtifactLink";
        public const string AttachedFileReferenceName = "AttachedFile";
        public const string AttachedFileNameAttribute = "name";
        public const string CommentAttribute = "comment";
        public const string AttachedFileCommentPrefix = "Synched-by-BelroDor:";

        /// <summary>
        /// Both entries share the ArtifactLink reference name, so a reference-name lookup for
        /// ArtifactLink returns the Pull Request entry, which is appended first.
        /// </summary>
        readonly RelationType[] _artifactLinkTypes = new[]
            {
                new RelationType { Name = PullRequestTypeName, ReferenceName = ArtifactLinkReferenceName },
                new RelationType { Name = GitHubPullRequestTypeName, ReferenceName = ArtifactLinkReferenceName }
            };

        private readonly BelroDorSettings _settings;

        public IRemoteConnection RemoteConnection { get; }

        /// <summary>
        /// A Lazy&lt;T&gt; built from a factory is thread-safe by default and caches a thrown
        /// exception, so a failed server call is rethrown on every later access to Items.
        /// </summary>
        private readonly Lazy<RelationType[]> _itemsAccessor;

        public RelationType[] Items => _itemsAccessor.Value;

        /// <summary>
        /// Not cached: it searches Items on each access and throws if no AttachedFile type is
        /// present.
        /// </summary>
        public RelationType AttachedFileRelationType => GetRelationTypeByReferenceName(AttachedFileReferenceName);

        private readonly Lazy<RelationType> _testsRelationTypeAccessor;

        public RelationType TestsRelationType => _testsRelationTypeAccessor.Value;


        private readonly Lazy<RelationType> _relatedRelationTypeAccessor;

        public RelationType RelatedRelationType => _relatedRelationTypeAccessor.Value;

        public RelationTypes(IRemoteConnection remoteConnection, BelroDorSettings settings)
        {
            this.RemoteConnection = remoteConnection;
            _settings = settings;
            _itemsAccessor = new Lazy<RelationType[]>(() => RemoteConnection.IntegrationServices.GetRelationTypes()
                .Where(r => r.ReferenceName != ArtifactLinkReferenceName)
                .Concat(_artifactLinkTypes).ToArray());

            _testsRelationTypeAccessor = new Lazy<RelationType>(GetTestsRelationType);
            _relatedRelationTypeAccessor = new Lazy<RelationType>(GetRelatedRelationType);
        }

        private RelationType GetTestsRelationType()
        {
            var testsRelationTypeDescriptor = this.RemoteConnection.IntegrationServices.GetTestsRelationName();
            // If no Name matches, the reference-name lookup throws rather than returning null, so
            // this never yields null.
            return GetRelationTypeByTypeName(testsRelationTypeDescriptor) ?? GetRelationTypeByReferenceName(testsRelationTypeDescriptor);
        }

        private RelationType GetRelatedRelationType()
        {
            var testsRelationTypeDescriptor = this.RemoteConnection.IntegrationServices.GetRelatedRelationName();
            return GetRelationTypeByTypeName(testsRelationTypeDescriptor) ?? GetRelationTypeByReferenceName(testsRelationTypeDescriptor);
        }

        public RelationType GetRelationTypeByReferenceNameOrNull(string referenceName)
        {
            return this.Items.FirstOrDefault(rt => rt.ReferenceName.Equals(referenceName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Throws BelroDorException with UnableToFindAzureDevOpsRelationTypeByName when nothing
        /// matches; use the OrNull variant to test whether a type is present.
        /// </summary>
        public RelationType GetRelationTypeByReferenceName(string referenceName)
        {
            var relationType = GetRelationTypeByReferenceNameOrNull(referenceName);

            if (relationType == null)
            {
                throw new BelroDorException(ErrorCode.UnableToFindAzureDevOpsRelationTypeByName, $"Unable to find Azure DevOps relation type by reference name '{referenceName}'. Please make sure you have configured a valid relation name or reference name.");
            }

            return relationType;
        }

        public RelationType GetRelationTypeByTypeName(string typeName)
        {
            return this.Items.FirstOrDefault(rt => rt.Name.Equals(typeName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Checks only the two local pull request types, not the server list: "github pull request"
        /// gives true, while "Related" gives false.
        /// </summary>
        public bool IsArtifactLinkName(string typeName)
        {
            return _artifactLinkTypes.Any(t => t.Name.Equals(typeName, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
