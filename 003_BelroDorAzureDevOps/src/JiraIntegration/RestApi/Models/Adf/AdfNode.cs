/*
 * Base of the node tree: a type string plus optional marks and attributes, shared by block and
 * inline nodes.
 */
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models.Adf
{
    public class AdfNode
    {
        public string Type { get; set; }
        public List<AdfMark> Marks { get; set; }
        public Dictionary<string, object> Attrs { get; set; }
    }
}
