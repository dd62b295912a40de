/*
 * A work item identifier whose work item type is "Clone Operation". Instances come only through
 * the static Factory and the three helpers that wrap it.
 */
using BelroDor.Synchronization;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    public class CloneOperationIdentifier : WorkItemIdentifier
    {
        public static readonly WorkItemIdentifierFactory<CloneOperationIdentifier> Factory = new WorkItemIdentifierFactory<CloneOperationIdentifier>
        (
            id => new CloneOperationIdentifier(id)
        );

        public override string WorkItemType => "Clone Operation";

        /// <summary>
        /// Kept private so that callers outside the class go through Factory, which supplies this
        /// constructor as its creation delegate.
        /// </summary>
        CloneOperationIdentifier(int id) : base(id)
        {
        }

        public static CloneOperationIdentifier CreateNew() => Factory.CreateNew();

        public static CloneOperationIdentifier CreateDryRun() => Factory.CreateDryRun();

        public static CloneOperationIdentifier CreateExisting(int id) => Factory.CreateExistingFromNumericId(id);
    }
}
