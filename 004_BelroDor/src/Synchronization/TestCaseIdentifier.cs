/*
 * Identifier for test case work items; it reports the fixed work item type "Test Case" instead of
 * the generic type its base uses. Instances come only from the static methods, and every one of
 * them delegates to a Factory built from the two private constructors. Where names match, these
 * methods hide the base ones, while CreateDryRun and CreateExistingFromStringId are entry points
 * that the base class does not offer.
 */
using BelroDor.Analyzing;

namespace BelroDor.Synchronization
{
    public class TestCaseIdentifier : ManagedWorkItemIdentifier
    {
        public override string WorkItemType => "Test Case";

        private TestCaseIdentifier(int id) : base(id)
        {
        }

        private TestCaseIdentifier(string stringId) : base(stringId)
        {
        }

        public static new TestCaseIdentifier CreateNew()
        {
            return Factory.CreateNew();
        }

        public static TestCaseIdentifier CreateDryRun()
        {
            return Factory.CreateDryRun();
        }

        public static new TestCaseIdentifier CreateExistingFromNumericId(int id)
        {
            return Factory.CreateExistingFromNumericId(id);
        }

        public static TestCaseIdentifier CreateExistingFromStringId(string stringId)
        {
            return Factory.CreateExistingFromStringId(stringId);
        }

        public static new TestCaseIdentifier CreateExisting(string stringOrNumericId)
        {
            return Factory.CreateExisting(stringOrNumericId);
        }

        public static readonly new WorkItemIdentifierFactory<TestCaseIdentifier> Factory = new WorkItemIdentifierFactory<TestCaseIdentifier>(
            id => new TestCaseIdentifier(id),
            stringId => new TestCaseIdentifier(stringId));
    }
}
