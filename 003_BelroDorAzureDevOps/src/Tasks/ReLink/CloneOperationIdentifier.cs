/*
 * Identifies a work item of type "Clone Operation" and sends every creation through one shared
 * WorkItemIdentifierFactory. The three static helpers only delegate to it, for a new, a dry-run or
 * an existing numeric ID.
 */
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    public class CloneOperationIdentifier : WorkItemIdentifier
    {
        /// <summary>
        /// Factory to manage CloneOperationIdentifier creation logic
        /// </summary>
        public static readonly WorkItemIdentifierFactory<CloneOperationIdentifier> Factory
            = new WorkItemIdentifierFactory<CloneOperationIdentifier>(id => new CloneOperationIdentifier(id), null);

        /// <inheritdoc />
        public override string WorkItemType => "Clone Operation";

        /// <summary>
        /// Private, so instances come only from Factory, which is handed this constructor as its
        /// creation delegate.
        /// </summary>
        private CloneOperationIdentifier(int id) : base(id)
        {

        }

        public static CloneOperationIdentifier CreateNew()
        {
            return Factory.CreateNew();
        }

        public static CloneOperationIdentifier CreateDryRun()
        {
            return Factory.CreateDryRun();
        }

        public static CloneOperationIdentifier CreateExisting(int id)
        {
            return Factory.CreateExistingFromNumericId(id);
        }
    }
}
