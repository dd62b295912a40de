/*
 * Converts tags in both directions between their local and remote forms.
 */
namespace BelroDor.Synchronization;

public interface ITagTransformation
{
    string FromLocalTagToRemoteTag(string tag);
    string FromRemoteTagToLocalTag(string tag);
}
