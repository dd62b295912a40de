/*
 * An identifier fixed to the "Test Plan" type. It supports only numeric IDs, because the factory
 * gets no string constructor.
 */
namespace BelroDor.AzureDevOps.Synchronization
{
    public class TestPlanIdentifier : WorkItemIdentifier
    {
        public override string WorkItemType => "Test Plan";

        private TestPlanIdentifier(int id) : base(id)
        {
        }

        public static TestPlanIdentifier CreateNew()
        {
            return Factory.CreateNew();
        }

        public static TestPlanIdentifier CreateDryRun()
        {
            return Factory.CreateDryRun();
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for zero or negative IDs.
        /// </summary>
        public static TestPlanIdentifier CreateExisting(int id)
        {
            return Factory.CreateExistingFromNumericId(id);
        }

        public static readonly WorkItemIdentifierFactory<TestPlanIdentifier> Factory = new WorkItemIdentifierFactory<TestPlanIdentifier>(id => new TestPlanIdentifier(id));
    }
}
