/*
 * Tag transformation that maps text fragments between Gherkin and Azure DevOps tags by plain
 * substring replacement, applied in both directions.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public class TagTextMapTransformation : ITagTransformation
    {
        private Dictionary<string, string> _map;

        public TagTextMapTransformation(Dictionary<string, string> map)
        {
            _map = map;
        }

        /// <summary>
        /// Replacements run one after another in dictionary order, so a later entry also sees the
        /// output of earlier ones. With map {'_': ' '}, 'my_tag' becomes 'my tag'.
        /// </summary>
        public string FromGherkinTagToTfsTag(string tag)
        {
            return _map.Aggregate(tag, (current, mapItem) => current.Replace(mapItem.Key, mapItem.Value));
        }

        public string FromTfsTagToGherkinTag(string tag)
        {
            // The reverse direction replaces each value with its key; it restores the original
            // only if the values do not collide with other text in the tag.
            return _map.Aggregate(tag, (current, mapItem) => current.Replace(mapItem.Value, mapItem.Key));
        }
    }
}
