/*
 * Merges existing tags with new tags into one array.
 */
namespace BelroDor.Synchronization
{
    public interface ITagSynchronization
    {
        string[] MergeTags(string[] existingTags, string[] newTags);
    }
}
