using BelroDor.Analyzing;

namespace BelroDor.Synchronization
{
    /// <summary>
    /// Identifier of a work item that BelroDor manages (a test case or a requirement); like the
    /// generic identifier it supports both numeric IDs and string keys.
    /// </summary>
    public class ManagedWorkItemIdentifier : WorkItemIdentifier
    {
        public override string WorkItemType => GenericWorkItemIdentifier.GenericWorkItemType;

        protected ManagedWorkItemIdentifier(int id) : base(id)
        {
        }

        protected ManagedWorkItemIdentifier(string stringId) : base(stringId)
        {
        }

        public static ManagedWorkItemIdentifier CreateNew() => Factory.CreateNew();

        public static ManagedWorkItemIdentifier CreateExistingFromNumericId(int id) => Factory.CreateExistingFromNumericId(id);

        public static ManagedWorkItemIdentifier CreateExisting(string stringOrNumericId) => Factory.CreateExisting(stringOrNumericId);

        public static readonly WorkItemIdentifierFactory<ManagedWorkItemIdentifier> Factory = new WorkItemIdentifierFactory<ManagedWorkItemIdentifier>(
            id => new ManagedWorkItemIdentifier(id),
            stringId => new ManagedWorkItemIdentifier(stringId));
    }
}
