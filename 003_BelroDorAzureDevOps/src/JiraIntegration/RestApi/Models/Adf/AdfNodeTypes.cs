/*
 * Node type names compared against AdfNode.Type, for example by GetContentOf, grouped into
 * general, list and table nodes.
 */
namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models.Adf
{
    public static class AdfNodeTypes
    {
        /// <summary>
        /// Only "doc" is assigned automatically, by AdfDocument's constructor; code that builds
        /// nodes sets the others.
        /// </summary>
        public const string Doc = "doc";
        public const string Paragraph = "paragraph";
        public const string Text = "text";
        public const string HardBreak = "hardBreak";
        public const string CodeBlock = "codeBlock";

        public const string BulletList = "bulletList";
        public const string OrderedList = "orderedList";
        public const string ListItem = "listItem";

        public const string Table = "table";
        public const string TableRow = "tableRow";
        public const string TableHeader = "tableHeader";
        public const string TableCell = "tableCell";
    }
}
