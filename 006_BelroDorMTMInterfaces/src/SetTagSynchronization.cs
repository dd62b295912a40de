/*
 * Merges tags by replacement: the existing tags are ignored and the new array is returned as it
 * is.
 */
namespace BelroDor.MTM.Interfaces
{
    public class SetTagSynchronization : ITagSynchronization
    {
        public string[] MergeTags(string[] existingTags, string[] newTags)
        {
            return newTags;
        }
    }
}
