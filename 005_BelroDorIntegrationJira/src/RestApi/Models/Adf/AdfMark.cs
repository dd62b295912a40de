/*
 * Formatting mark on a node: a type name plus optional attributes. Both stay null unless set.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BelroDor.Integration.Jira.RestApi.Models.Adf
{
    [System.Diagnostics.DebuggerDisplay("{Type}")]
    public class AdfMark
    {
        public string Type { get; set; }

        public Dictionary<string, object> Attrs { get; set; }
    }
}
