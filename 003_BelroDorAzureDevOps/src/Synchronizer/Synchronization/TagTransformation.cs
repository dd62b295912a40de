/*
 * Defines a two-way mapping between Gherkin tags and Azure DevOps test case tags; the identical
 * implementation returns every tag unchanged in both directions, null included.
 */
using BelroDor.AzureDevOps.Configuration;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public interface ITagTransformation
    {
        string FromGherkinTagToTfsTag(string tag);
        string FromTfsTagToGherkinTag(string tag);
    }

    public class IdenticalTagTransformation : ITagTransformation
    {
        public string FromGherkinTagToTfsTag(string tag)
        {
            return tag;
        }

        public string FromTfsTagToGherkinTag(string tag)
        {
            return tag;
        }
    }
}
