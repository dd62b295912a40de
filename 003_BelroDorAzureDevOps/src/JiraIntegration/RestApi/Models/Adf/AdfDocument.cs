/*
 * Root block node of the tree; the constructor fixes its Type to "doc", and Version defaults to 1.
 */
namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models.Adf
{
    public class AdfDocument : AdfBlockNode
    {
        public int Version { get; set; } = 1;

        public AdfDocument()
        {
            Type = AdfNodeTypes.Doc;
        }
    }
}
