/*
 * Contract merging an existing tag array with a new one.
 */
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public interface ITagSynchronization
    {
        string[] MergeTags(string[] existingTags, string[] newTags);
    }
}
