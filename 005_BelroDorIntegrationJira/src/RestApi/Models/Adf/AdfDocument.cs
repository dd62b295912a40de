/*
 * Root block node whose Type the constructor fixes to "doc", with Version defaulting to 1.
 */
using System;

namespace BelroDor.Integration.Jira.RestApi.Models.Adf
{
    public class AdfDocument : AdfBlockNode
    {
        public int Version { get; set; } = 1;
        public AdfDocument()
        {
            Type = "doc";
        }
    }
}
