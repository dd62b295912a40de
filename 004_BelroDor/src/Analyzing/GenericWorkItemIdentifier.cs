/*
 * Identifies a work item whose type is unknown, labelled with the fixed type name "Work Item". The
 * constructors are private, so every instance comes from the shared Factory, and the static Create
 * methods forward to it. Both numeric and string IDs are supported because the factory receives
 * both constructors.
 */
namespace BelroDor.Analyzing
{
    public class GenericWorkItemIdentifier : WorkItemIdentifier
    {
        public const string GenericWorkItemType = "Work Item";

        public override string WorkItemType
        {
            get;
        }

        private GenericWorkItemIdentifier(int id, string workItemType = GenericWorkItemType) : base(id)
        {
            WorkItemType = workItemType;
        }

        private GenericWorkItemIdentifier(string stringId, string workItemType = GenericWorkItemType) : base(stringId)
        {
            WorkItemType = workItemType;
        }

        public static GenericWorkItemIdentifier CreateNew()
        {
            return Factory.CreateNew();
        }

        public static GenericWorkItemIdentifier CreateDryRun()
        {
            return Factory.CreateDryRun();
        }

        public static GenericWorkItemIdentifier CreateExistingFromNumericId(int id)
        {
            return Factory.CreateExistingFromNumericId(id);
        }

        public static GenericWorkItemIdentifier CreateExistingFromStringId(string stringId)
        {
            return Factory.CreateExistingFromStringId(stringId);
        }

        public static GenericWorkItemIdentifier CreateExisting(string stringOrNumericId)
        {
            return Factory.CreateExisting(stringOrNumericId);
        }
        
        /// <summary>
        /// Both delegates pass the generic type name. So CreateExisting("12") gives a numeric
        /// identifier and CreateExisting("AB") a string one, both typed "Work Item".
        /// </summary>
        public static readonly WorkItemIdentifierFactory<GenericWorkItemIdentifier> Factory = new WorkItemIdentifierFactory<GenericWorkItemIdentifier>(
            id => new GenericWorkItemIdentifier(id, GenericWorkItemType),
            stringId => new GenericWorkItemIdentifier(stringId, GenericWorkItemType));
    }
}
