using BelroDor.Synchronization;

#nullable enable

namespace BelroDor.Parsing
{
    /// <summary>
    /// Represents a test case link (Link tag).
    /// </summary>
    public class TestCaseLink
    {
        /// <summary>
        /// Gets the ID of the test case.
        /// </summary>
        public TestCaseIdentifier? TestCaseId { get; }

        /// <summary>
        /// Gets the prefix of the tag.
        /// </summary>
        public string? LinkPrefix { get; }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="testCaseId">The test case ID.</param>
        /// <param name="linkPrefix">The link prefix of the link tag.</param>
        public TestCaseLink(TestCaseIdentifier? testCaseId, string? linkPrefix)
        {
            // Both values may be null; a null ID gives a tag name ending with the separator.
            TestCaseId = testCaseId;
            LinkPrefix = linkPrefix;
        }
    }
}
