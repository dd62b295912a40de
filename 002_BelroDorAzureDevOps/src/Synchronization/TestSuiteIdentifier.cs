/*
 * An identifier fixed to the "Test Suite" type. It supports only numeric IDs, because the factory
 * gets no string constructor.
 */
namespace BelroDor.AzureDevOps.Synchronization
{
    public class TestSuiteIdentifier : WorkItemIdentifier
    {
        public override string WorkItemType => "Test Suite";

        private TestSuiteIdentifier(int id) : base(id)
        {
        }

        public static TestSuiteIdentifier CreateNew()
        {
            return Factory.CreateNew();
        }

        public static TestSuiteIdentifier CreateDryRun()
        {
            return Factory.CreateDryRun();
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for zero or negative IDs.
        /// </summary>
        public static TestSuiteIdentifier CreateExisting(int id)
        {
            return Factory.CreateExistingFromNumericId(id);
        }

        public static readonly WorkItemIdentifierFactory<TestSuiteIdentifier> Factory = new WorkItemIdentifierFactory<TestSuiteIdentifier>(id => new TestSuiteIdentifier(id));
    }
}
