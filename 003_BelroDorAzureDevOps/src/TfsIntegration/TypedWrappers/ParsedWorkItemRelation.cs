/*
 * Describes one relation of a work item, whether a link to another item, an artifact link or an
 * attached file, by its type names, target and attribute dictionary. The flags are derived from
 * TypeReferenceName and the target. The comment attribute marks relations the tool made: tracked
 * links carry an exact marker, and attached files carry a prefixed note. Equality compares type
 * names, the resolved target, comment and file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class ParsedWorkItemRelation
    {
        /// <summary>
        /// The exact comment IsTrackedLink checks for, and the one the constructor writes when
        /// isTrackedLink is true.
        /// </summary>
        private const string TrackedLinkComment = "Synched-by-BelroDor";

        public string TypeName { get; }
        public string TypeReferenceName { get; }
        public WorkItemIdentifier TargetIdentifier { get; }
        public string TargetUrl { get; }
        public IDictionary<string, object> Attributes { get; }
        public int? RelationIndex { get; }

        /// <summary>
        /// RelationIndex and all attributes other than comment and name are left out, so the same
        /// relation at another index compares equal.
        /// </summary>
        protected bool Equals(ParsedWorkItemRelation other)
        {
            return TypeName == other.TypeName
                && TypeReferenceName == other.TypeReferenceName
                && ResourceIdentifier == other.ResourceIdentifier
                && Comment == other.Comment
                && AttachedFileName == other.AttachedFileName;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ParsedWorkItemRelation)obj);
        }

        /// <summary>
        /// Hashes a subset of the fields Equals compares, leaving out Comment and the file name, so
        /// equal objects still hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = TypeName != null ? TypeName.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (TypeReferenceName != null ? TypeReferenceName.GetHashCode() : 0);
                var resourceIdentifier = ResourceIdentifier;
                hashCode = (hashCode * 397) ^ (resourceIdentifier != null ? resourceIdentifier.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Prefers the identifier's text and falls back to TargetUrl; it is null when both are
        /// null.
        /// </summary>
        public string ResourceIdentifier => TargetIdentifier?.ToString() ?? TargetUrl;

        /// <summary>
        /// Anything that is not an attached file counts as a link, artifact links included.
        /// </summary>
        public bool IsLink => !IsAttachedFile;

        public bool IsAttachedFile => TypeReferenceName == RelationTypes.AttachedFileReferenceName;

        public bool IsArtifactLink => TypeReferenceName == RelationTypes.ArtifactLinkReferenceName;

        /// <summary>
        /// Requires a parsed identifier, so a relation built from a URL alone is never a work item
        /// link.
        /// </summary>
        public bool IsWorkItemLink => TargetIdentifier != null && !IsAttachedFile && !IsArtifactLink;

        public bool IsBelroDorAttachedFile => IsAttachedFile && !string.IsNullOrEmpty(AttachedFileBelroDorNote);

        /// <summary>
        /// Gives "" when the attribute is missing or null.
        /// </summary>
        public string AttachedFileName => GetAttributeValue(RelationTypes.AttachedFileNameAttribute, "");

        public string Comment => GetAttributeValue(RelationTypes.CommentAttribute, "");

        /// <summary>
        /// Compares the whole comment exactly, so an attached-file note carrying the colon prefix
        /// does not match.
        /// </summary>
        public bool IsTrackedLink => Comment == TrackedLinkComment;

        /// <summary>
        /// Returns the text after the prefix up to the first ';'. For example,
        /// "Synched-by-BelroDor:abc;x" gives "abc". An empty note makes IsBelroDorAttachedFile
        /// false.
        /// </summary>
        public string AttachedFileBelroDorNote
        {
            get
            {
                var comment = Comment;
                if (comment == null || !comment.StartsWith(RelationTypes.AttachedFileCommentPrefix))
                {
                    return null;
                }

                return comment.Substring(RelationTypes.AttachedFileCommentPrefix.Length).Split(';').First();
            }
        }

        /// <summary>
        /// URL-only overload: TargetIdentifier stays null, so ResourceIdentifier is the URL and
        /// IsWorkItemLink is false.
        /// </summary>
        public ParsedWorkItemRelation(string typeName, string targetUrl, string typeReferenceName, int? relationIndex = null, IDictionary<string, object> attributes = null)
            : this(typeName, null, typeReferenceName, targetUrl, relationIndex, attributes)
        {
        }

        public ParsedWorkItemRelation(string typeName, WorkItemIdentifier targetId, string typeReferenceName, string targetUrl = null, int? relationIndex = null, IDictionary<string, object> attributes = null, bool? isTrackedLink = null)
        {
            TypeName = typeName;
            TargetIdentifier = targetId;
            TypeReferenceName = typeReferenceName;
            TargetUrl = targetUrl;
            RelationIndex = relationIndex;
            Attributes = attributes;
            // Only true adds the marker, and when a dictionary is passed in, the marker is written
            // into that same caller-owned dictionary; null or false leaves the attributes as
            // given.
            if (isTrackedLink.HasValue && isTrackedLink.Value)
            {
                if (Attributes == null)
                {
                    Attributes = new Dictionary<string, object>();
                }
                Attributes[RelationTypes.CommentAttribute] = TrackedLinkComment;
            }
        }

        public TValue GetAttributeValue<TValue>(string attributeName, TValue defaultValue)
        {
            return GetAttributeValue(Attributes, attributeName, defaultValue);
        }

        /// <summary>
        /// A missing dictionary, missing key or null value gives the default; a value of another
        /// type goes through Convert.ChangeType, so a long 3 read as int gives 3, and an
        /// unconvertible value throws.
        /// </summary>
        public static TValue GetAttributeValue<TValue>(IDictionary<string, object> attributes, string attributeName, TValue defaultValue)
        {
            if (attributes == null || !attributes.TryGetValue(attributeName, out var value) || value == null)
            {
                return defaultValue;
            }
            if (value is TValue typedValue)
            {
                return typedValue;
            }
            return (TValue)Convert.ChangeType(value, typeof(TValue));
        }
    }
}
