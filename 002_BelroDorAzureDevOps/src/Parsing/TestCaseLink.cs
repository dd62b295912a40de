/*
 * Pairs a test case identifier with the link prefix used for it. The obsolete numeric constructor
 * wraps the number as an existing test case identifier and then delegates to the main constructor.
 */
using System;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Parsing
{
    public class TestCaseLink
    {
        public TestCaseIdentifier TestCaseId { get; }

        public string LinkPrefix { get; }

        [Obsolete("Please use the constructor with TestCaseIdentifier")]
        public TestCaseLink(int testCaseId, string linkPrefix)
            : this(TestCaseIdentifier.CreateExistingFromNumericId(testCaseId), linkPrefix)
        {
        }

        public TestCaseLink(TestCaseIdentifier testCaseId, string linkPrefix)
        {
            TestCaseId = testCaseId;
            LinkPrefix = linkPrefix;
        }
    }
}
