/*
 * Immutable view of a work item whose fields, links and tags may or may not have been loaded. A
 * null collection means not loaded, while an empty one means loaded with nothing in it, and the
 * three Loaded flags tell these apart. For example, a tags array of length zero gives TagsLoaded
 * true.
 */
using System.Collections.Generic;
using BelroDor.Analyzing;
using BelroDor.PublishTestResults;
using BelroDor.Synchronization;

namespace BelroDor.Integration.WorkItemManagement
{
    public class GenericWorkItem
    {
        public GenericWorkItem(WorkItemIdentifier identifier, string title, string type,
            IDictionary<string, object> fields = null, LinkData[] links = null, string[] tags = null)
        {
            Identifier = identifier;
            Title = title;
            Type = type;
            Fields = fields;
            Links = links;
            Tags = tags;
        }

        public WorkItemIdentifier Identifier { get; }
        public string Title { get; }
        public string Type { get; }
        public IDictionary<string, object> Fields { get; }

        public bool FieldsLoaded
        {
            get { return Fields != null; }
        }

        public LinkData[] Links { get; }

        public bool LinksLoaded
        {
            get { return Links != null; }
        }

        public string[] Tags { get; }

        public bool TagsLoaded
        {
            get { return Tags != null; }
        }
    }
}
