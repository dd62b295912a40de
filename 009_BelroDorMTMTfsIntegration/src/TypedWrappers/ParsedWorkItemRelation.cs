/*
 * Holds one parsed work item relation: its type name, type reference name, target work item id and
 * an optional URL. Equality and hashing use only the reference name and id, so relations differing
 * only in display name or URL count as equal.
 */
using System;

namespace BelroDor.MTM.TfsIntegration.TypedWrappers
{
    public class ParsedWorkItemRelation
    {
        public string TypeName { get; }
        public string TypeReferenceName { get; }
        public int WorkItemId { get; }
        public string WorkItemUrl { get; }

        public ParsedWorkItemRelation(string typeName, int workItemId,string typeReferenceName, string workItemUrl=null)
        {
            TypeName = typeName;
            WorkItemId = workItemId;
            TypeReferenceName = typeReferenceName;
            WorkItemUrl = workItemUrl;
        }

        protected bool Equals(ParsedWorkItemRelation other)
        {
            return string.Equals(TypeReferenceName, other.TypeReferenceName) && WorkItemId == other.WorkItemId;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type match is required, so a subclass instance never equals a base
            // instance.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ParsedWorkItemRelation)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null reference name hashes as 0, matching string.Equals treating two nulls as
                // equal.
                return ((TypeReferenceName != null ? TypeReferenceName.GetHashCode() : 0) * 397) ^ WorkItemId;
            }
        }
    }
}
