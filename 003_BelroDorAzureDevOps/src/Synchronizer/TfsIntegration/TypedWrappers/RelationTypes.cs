/*
 * Looks up work item relation types and turns raw work item relations into ParsedWorkItemRelation
 * values. The relation type list is fetched from the work item tracking client on the first read
 * of Items and reused for every later lookup on this instance. ParseRelation takes the target id
 * from the end of the relation URL and resolves the relation's reference name. ParseRelations
 * drops any relation that fails either step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public class RelationTypes
    {
        private readonly IWorkItemTrackingHttpClient workItemTrackingHttpClient;
        /// <summary>
        /// Lazy defers the server call until Items is first read; in its default mode the fetch
        /// runs once, even under concurrent access.
        /// </summary>
        private readonly Lazy<WorkItemRelationType[]> itemsAccessor;
        public WorkItemRelationType[] Items { get { return this.itemsAccessor.Value; } }
        public RelationTypes(ITfsServiceProvider tfsServiceProvider)
            : this(tfsServiceProvider.GetWorkItemTrackingHttpClient())
        {
        }

        private RelationTypes(IWorkItemTrackingHttpClient workItemTrackingHttpClient)
        {
            this.workItemTrackingHttpClient = workItemTrackingHttpClient;
            this.itemsAccessor = new Lazy<WorkItemRelationType[]>(() => workItemTrackingHttpClient.GetRelationTypes().ToArray());
        }

        public WorkItemRelationType GetRelationTypeByReferenceName(string referenceName)
        {
            return Items.FirstOrDefault(rt => rt.ReferenceName.Equals(referenceName, StringComparison.InvariantCultureIgnoreCase));
        }

        public WorkItemRelationType GetRelationTypeByTypeName(string typeName)
        {
            return Items.FirstOrDefault(rt => rt.Name.Equals(typeName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Captures the trailing run of digits, allowing one trailing slash; a URL ending in
        /// /workItems/42/ yields 42.
        /// </summary>
        private static readonly Regex WorkItemNumberInUrlRe = new Regex(@"(?<id>\d+)\/?$");

        public ParsedWorkItemRelation ParseRelation(WorkItemRelation relation, int relationIndex)
        {
            var idMatch = WorkItemNumberInUrlRe.Match(relation.Url);
            if (!idMatch.Success)
                return null;

            int id;
            // TryParse rejects digit runs too long for an int instead of throwing.
            if (!int.TryParse(idMatch.Groups["id"].Value, out id))
                return null;

            var relType = GetRelationTypeByReferenceName(relation.Rel);
            if (relType == null)
                return null;

            return new ParsedWorkItemRelation(relType.Name, id, relType.ReferenceName, relation.Url, relationIndex);
        }

        public IEnumerable<ParsedWorkItemRelation> ParseRelations(WorkItem workItem)
        {
            if (workItem.Relations == null)
                return Enumerable.Empty<ParsedWorkItemRelation>();

            // The method group binds to the indexed Select overload, so relationIndex is the
            // relation's position in the original list, counting relations that are later dropped;
            // TestCase uses it to build remove paths.
            return workItem.Relations.Select(ParseRelation).Where(r => r != null);
        }

        public string GetWorkItemUrl(int workItemId)
        {
            // Fetches the whole work item only to read its Url, so each call is one server
            // request.
            var workItem = workItemTrackingHttpClient.GetWorkItem(workItemId);
            return workItem.Url;
        }
    }
}
