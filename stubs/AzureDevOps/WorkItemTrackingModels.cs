// Stand-in for the models of Microsoft.TeamFoundation.WorkItemTracking.WebApi(.Models) of the Azure
// DevOps client libraries (not served): work items with fields and relations, relation types and
// WIQL queries.
using System.Collections.Generic;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public enum WorkItemExpand
    {
        None,
        Relations,
        Fields,
        Links,
        All
    }

    public class WorkItem
    {
        public int? Id { get; set; }
        public int? Rev { get; set; }
        public IDictionary<string, object> Fields { get; set; }
        /// <summary>Null unless the relations were asked for (expand Relations or All).</summary>
        public IList<WorkItemRelation> Relations { get; set; }
        public string Url { get; set; }
    }

    public class WorkItemRelation
    {
        public string Rel { get; set; }
        public string Url { get; set; }
    }

    public class WorkItemRelationType
    {
        public string Name { get; set; }
        public string ReferenceName { get; set; }
    }

    public class Wiql
    {
        public string Query { get; set; }
    }

    public class WorkItemReference
    {
        public int Id { get; set; }
        public string Url { get; set; }
    }

    public class WorkItemQueryResult
    {
        public IEnumerable<WorkItemReference> WorkItems { get; set; }
    }
}
