/*
 * Looks up work item relation types from the server and turns raw work item relations into parsed
 * relations carrying the type name, target id and URL. The list of relation types is fetched once,
 * on the first access to Items. Every lookup and parse afterwards uses that cached list.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace BelroDor.MTM.TfsIntegration.TypedWrappers
{
    public class RelationTypes
    {
        private readonly WorkItemTrackingHttpClient workItemTrackingHttpClient;
        private readonly Lazy<WorkItemRelationType[]> itemsAccessor;

        public WorkItemRelationType[] Items { get { return itemsAccessor.Value; } }

        public RelationTypes(WorkItemTrackingHttpClient workItemTrackingHttpClient)
        {
            this.workItemTrackingHttpClient = workItemTrackingHttpClient;
            // Blocks on the request the first time Items is read. Lazy caches the result, and in
            // its default mode it also caches a thrown exception for later reads.
            this.itemsAccessor = new Lazy<WorkItemRelationType[]>(() => workItemTrackingHttpClient.GetRelationTypesAsync().Result.ToArray());
        }

        public WorkItemRelationType GetRelationTypeByReferenceName(string referenceName)
        {
            // The match ignores case and returns the first hit, or null if there is none.
            return Items.FirstOrDefault(rt => rt.ReferenceName.Equals(referenceName, StringComparison.InvariantCultureIgnoreCase));
        }

        public WorkItemRelationType GetRelationTypeByTypeName(string typeName)
        {
            return Items.FirstOrDefault(rt => rt.Name.Equals(typeName, StringComparison.InvariantCultureIgnoreCase));
        }

        public ParsedWorkItemRelation ParseRelation(WorkItemRelation relation)
        {
            // Takes the digits at the end of the URL, allowing one trailing slash:
            // ".../workItems/123/" yields 123.
            var match = WorkItemNumberInUrlRe.Match(relation.Url);
            if (!match.Success)
                return null;
            int id;
            // Digit runs too long for an int, such as 99999999999, fail to parse, and the relation
            // becomes null.
            if (!int.TryParse(match.Groups["id"].Value, out id))
                return null;
            var type = this.GetRelationTypeByReferenceName(relation.Rel);
            if (type == null)
                return null;

            return new ParsedWorkItemRelation(type.Name, id, type.ReferenceName, relation.Url);
        }

        static readonly Regex WorkItemNumberInUrlRe = new Regex(@"(?<id>\d+)\/?$");

        public System.Collections.Generic.IEnumerable<ParsedWorkItemRelation> ParseRelations(WorkItem workItem)
        {
            // A work item with no Relations yields an empty sequence, and relations that fail to
            // parse are dropped. The query is deferred, so each enumeration parses the relations
            // again.
            return workItem.Relations?.Select(ParseRelation).Where(r => r != null) ?? System.Linq.Enumerable.Empty<ParsedWorkItemRelation>();
        }

        public string GetWorkItemUrl(int workItemId)
        {
            return workItemTrackingHttpClient.GetWorkItemAsync(workItemId, expand: WorkItemExpand.None).Result.Url;
        }
    }
}
