/*
 * Holds a linked work item id and the link's type name.
 */
namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    public class LinkData
    {
        public int WorkItemId { get; set; }

        public string Type { get; set; }
    }
}
