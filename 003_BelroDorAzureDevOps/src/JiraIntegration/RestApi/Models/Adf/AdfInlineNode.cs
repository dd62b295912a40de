/*
 * Leaf node carrying text; ToString returns that text, or an empty string when Text is null.
 */
using System.Diagnostics;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models.Adf
{
    [DebuggerDisplay("{ToString()}")]
    public class AdfInlineNode : AdfNode
    {
        public string Text { get; set; }

        public override string ToString()
        {
            return Text ?? "";
        }
    }
}
