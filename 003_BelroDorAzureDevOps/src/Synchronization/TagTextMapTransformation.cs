/*
 * Converts tags between Gherkin and the remote side by substring replacement: keys become values
 * outward and values become keys inward.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronization;

public class TagTextMapTransformation : ITagTransformation
{
    private Dictionary<string, string> _map;

    public TagTextMapTransformation(Dictionary<string, string> map)
    {
        _map = map;
    }

    public string FromGherkinTagToTfsTag(string tag)
    {
        // Entries apply in dictionary order, each on the previous result, so overlapping entries
        // can interact.
        return _map.Aggregate(tag, (current, mapItem) => current.Replace(mapItem.Key, mapItem.Value));
    }

    public string FromTfsTagToGherkinTag(string tag)
    {
        return _map.Aggregate(tag, (current, mapItem) => current.Replace(mapItem.Value, mapItem.Key));
    }
}
