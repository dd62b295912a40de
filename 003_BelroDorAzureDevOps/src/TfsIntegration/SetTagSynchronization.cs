/*
 * Merges tags by discarding the existing ones and returning only the new tags.
 */
namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class SetTagSynchronization : ITagSynchronization
    {
        public string[] MergeTags(string[] existingTags, string[] newTags)
        {
            return newTags;
        }
    }
}
