/*
 * A tag transformation that returns each tag unchanged in both directions.
 */
namespace BelroDor.AzureDevOps.Synchronization
{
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
