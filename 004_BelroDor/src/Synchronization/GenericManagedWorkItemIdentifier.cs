/*
 * Identifier for managed work items of any type; it keeps the work item type of
 * ManagedWorkItemIdentifier. Both constructors are private, so instances come only from the static
 * methods. The new static members hide those of the base class, so callers get this subtype, and
 * the Factory pairs one constructor for numeric IDs with one for string keys.
 */
using BelroDor.Analyzing;

namespace BelroDor.Synchronization
{
    /// <summary>
    /// Identifier of a managed work item of any type (such as a requirement).
    /// </summary>
    public class GenericManagedWorkItemIdentifier : ManagedWorkItemIdentifier
    {
        private GenericManagedWorkItemIdentifier(int id) : base(id)
        {
        }

        private GenericManagedWorkItemIdentifier(string stringId) : base(stringId)
        {
        }

        public static new GenericManagedWorkItemIdentifier CreateNew() => Factory.CreateNew();

        public static new GenericManagedWorkItemIdentifier CreateExistingFromNumericId(int id) => Factory.CreateExistingFromNumericId(id);

        public static new GenericManagedWorkItemIdentifier CreateExisting(string stringOrNumericId) => Factory.CreateExisting(stringOrNumericId);

        public static new readonly WorkItemIdentifierFactory<GenericManagedWorkItemIdentifier> Factory = new WorkItemIdentifierFactory<GenericManagedWorkItemIdentifier>(
            id => new GenericManagedWorkItemIdentifier(id),
            stringId => new GenericManagedWorkItemIdentifier(stringId));
    }
}
