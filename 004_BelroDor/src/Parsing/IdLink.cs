using BelroDor.Synchronization;

namespace BelroDor.Parsing
{
    /// <summary>
    /// Resource link whose target is a work item ID.
    /// </summary>
    public class IdLink : ResourceLink
    {
        public ManagedWorkItemIdentifier Id { get; }
    }
}
