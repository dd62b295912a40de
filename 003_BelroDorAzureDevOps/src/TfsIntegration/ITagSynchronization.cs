/*
 * Combines an item's existing tag list with new tags.
 */
namespace BelroDor.AzureDevOps.TfsIntegration
{
    public interface ITagSynchronization
    {
        string[] MergeTags(string[] existingTags, string[] newTags);
    }
}
