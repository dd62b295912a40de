/*
 * Base for block and inline nodes: a type name plus optional marks and attributes, all null until
 * set.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.Integration.Jira.RestApi.Models.Adf
{
    public class AdfNode
    {
        public string Type { get; set; }
        public List<AdfMark> Marks { get; set; }
        public Dictionary<string, object> Attrs { get; set; }
    }
}
