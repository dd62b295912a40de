/*
 * Immutable description of one work item link: relation type names, target work item id, and an
 * optional URL and relation index.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public class ParsedWorkItemRelation
    {
        public string TypeName { get; }
        public string TypeReferenceName { get; }
        public int WorkItemId { get; }
        public string WorkItemUrl { get; }
        public int? RelationIndex { get; }

        public ParsedWorkItemRelation(string typeName, int workItemId, string typeReferenceName, string workItemUrl = null, int? relationIndex = null)
        {
            TypeName = typeName;
            WorkItemId = workItemId;
            TypeReferenceName = typeReferenceName;
            WorkItemUrl = workItemUrl;
            RelationIndex = relationIndex;
        }

        protected bool Equals(ParsedWorkItemRelation other)
        {
            // Only the reference name and work item id count, so the same link read with a
            // different display name, URL or index is equal.
            return string.Equals(TypeReferenceName, other.TypeReferenceName) && WorkItemId == other.WorkItemId;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match, so a subclass instance never equals a base
            // instance.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ParsedWorkItemRelation) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same two fields that Equals compares, so equal relations share a
                // hash; unchecked lets the multiplication wrap instead of throwing.
                return ((TypeReferenceName != null ? TypeReferenceName.GetHashCode() : 0) * 397) ^ WorkItemId;
            }
        }
    }
}
