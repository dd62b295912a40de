#nullable enable
using System;

namespace BelroDor.Parsing
{
    /// <summary>
    /// Represents a read-only updater used when the local container cannot be updated.
    /// </summary>
    public class ReadOnlyLocalTestCaseContainerUpdater : LocalTestCaseContainerUpdaterBase, IReadOnlyLocalTestCaseContainerUpdater
    {
        public string? CustomSkipMessage { get; }

        /// <summary>
        /// Never dirty, so Flush never saves and the source file is never written.
        /// </summary>
        public override bool IsDirty => false;

        public override bool Flush()
        {
            // No changes to flush
            return false;
        }

        /// <summary>
        /// The optional message is kept for callers to report why the container was not updated.
        /// </summary>
        public ReadOnlyLocalTestCaseContainerUpdater(string? customSkipMessage = null)
        {
            CustomSkipMessage = customSkipMessage;
        }

        public override void SetTestCaseLink(ILocalTestCase localTestCase, TestCaseLink testCaseLink)
        {
            // Every edit fails here; the update methods inherited from the base class throw the
            // same way.
            throw new NotSupportedException("Adding Test Case link tag in local test case source file is not supported.");
        }
    }
}
