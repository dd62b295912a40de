/*
 * Formatting mark on a node, identified by a type string from AdfMarkTypes plus optional
 * attributes.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models.Adf
{
    [DebuggerDisplay("{Type}")]
    public class AdfMark
    {
        public string Type { get; set; }
        public Dictionary<string, object> Attrs { get; set; }
    }
}
