/*
 * Converts tag strings between Gherkin and TFS forms, in both directions.
 */
using BelroDor.AzureDevOps.Analyzing;

namespace BelroDor.AzureDevOps.Synchronization;

public interface ITagTransformation
{
    string FromGherkinTagToTfsTag(string tag);

    string FromTfsTagToGherkinTag(string tag);
}
