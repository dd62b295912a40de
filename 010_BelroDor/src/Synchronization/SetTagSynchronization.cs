/*
 * Replaces tags outright: the existing tags are ignored.
 */
namespace BelroDor.Synchronization;

public class SetTagSynchronization : ITagSynchronization
{
    /// <summary>
    /// The merged result is exactly the new tags.
    /// </summary>
    public string[] MergeTags(string[] existingTags, string[] newTags) => newTags;
}
