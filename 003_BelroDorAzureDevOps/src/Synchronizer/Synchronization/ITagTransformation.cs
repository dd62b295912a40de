/*
 * Contract converting single tags between Gherkin form and TFS form, in both directions.
 */
namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public interface ITagTransformation
    {
        string FromGherkinTagToTfsTag(string tag);
        string FromTfsTagToGherkinTag(string tag);
    }
}
