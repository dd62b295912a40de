using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Integration.WorkItemManagement
{
    /// <summary>
    /// Generic representation independent from the underlying integration service (Work Item, Confluence page, etc.)
    /// </summary>
    public class GenericWorkItem
    {
        public WorkItemIdentifier Identifier { get; }
        public string Title { get; }

        /// <summary>
        /// Values are stored as given with no validation, so a null title stays null.
        /// </summary>
        public GenericWorkItem(WorkItemIdentifier identifier, string title)
        {
            Identifier = identifier;
            Title = title;
        }
    }
}
