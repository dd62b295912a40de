using System.Diagnostics;

#nullable enable

namespace BelroDor.Parsing
{
    /// <summary>
    /// Represents a local test case tag.
    /// </summary>
    [DebuggerDisplay("@{Name}")]
    public class LocalTestCaseTag : ILocalTestCaseTag
    {
        /// <summary>
        /// Gets the name of the tag.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="name">The tag name (without the leading "@").</param>
        public LocalTestCaseTag(string name)
        {
            // The name is stored exactly as given, with no check for a leading "@" or for null.
            Name = name;
        }
    }
}
