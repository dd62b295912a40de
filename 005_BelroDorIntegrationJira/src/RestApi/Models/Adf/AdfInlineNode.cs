/*
 * Leaf node carrying text. ToString returns an empty string for null Text, so block flattening
 * never sees null.
 */
namespace BelroDor.Integration.Jira.RestApi.Models.Adf
{
    [System.Diagnostics.DebuggerDisplay("{ToString()}")]
    public class AdfInlineNode : AdfNode
    {
        public string Text { get; set; }

        public override string ToString()
        {
            return Text ?? "";
        }
    }
}
