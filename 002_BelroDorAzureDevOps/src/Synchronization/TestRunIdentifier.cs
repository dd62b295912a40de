/*
 * An identifier fixed to the "Test Run" type. It supports only numeric IDs, because the factory
 * gets no string constructor.
 */
namespace BelroDor.AzureDevOps.Synchronization
{
    public class TestRunIdentifier : WorkItemIdentifier
    {
        public override string WorkItemType => "Test Run";

        private TestRunIdentifier(int id) : base(id)
        {
        }

        public static TestRunIdentifier CreateNew()
        {
            return Factory.CreateNew();
        }

        public static TestRunIdentifier CreateDryRun()
        {
            return Factory.CreateDryRun();
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for zero or negative IDs.
        /// </summary>
        public static TestRunIdentifier CreateExisting(int id)
        {
            return Factory.CreateExistingFromNumericId(id);
        }

        public static readonly WorkItemIdentifierFactory<TestRunIdentifier> Factory = new WorkItemIdentifierFactory<TestRunIdentifier>(id => new TestRunIdentifier(id));

    }
}
