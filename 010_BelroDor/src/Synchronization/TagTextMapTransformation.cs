/*
 * Maps tags by plain text substitution: going to the remote side each map key is replaced by its
 * value, and coming back each value is replaced by its key, in dictionary order.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Synchronization
{
    public class TagTextMapTransformation : ITagTransformation
    {
        private Dictionary<string,string> _map;

        public TagTextMapTransformation(Dictionary<string, string> map)
        {
            _map = map;
        }

        public string FromLocalTagToRemoteTag(string tag)
        {
            // For example, a map from ' ' to '_' turns 'my tag' into 'my_tag' on the remote side.
            return this._map.Aggregate(tag, (current, mapItem) => current.Replace(mapItem.Key, mapItem.Value));
        }

        public string FromRemoteTagToLocalTag(string tag)
        {
            return this._map.Aggregate(tag, (current, mapItem) => current.Replace(mapItem.Value, mapItem.Key));
        }
    }
}
