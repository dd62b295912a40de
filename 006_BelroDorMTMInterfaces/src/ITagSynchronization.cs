/*
 * Combines an existing tag array with new tags into one result.
 */
namespace BelroDor.MTM.Interfaces
{
    public interface ITagSynchronization
    {
        string[] MergeTags(string[] existingTags, string[] newTags);
    }
}
