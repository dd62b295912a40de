using BelroDor.Analyzing;

namespace BelroDor.Parsing
{
    /// <summary>
    /// Contains extension methods for <see cref="ILocalTestCaseTag"/> instances.
    /// </summary>
    public static class LocalTestCaseTagExtensions
    {
        /// <summary>
        /// Returns the tag name with an "@" character prepended.
        /// </summary>
        public static string GetNameWithAt(this ILocalTestCaseTag tag)
        {
            // Name is stored without the leading "@", so it is added back here for display in
            // feature-file form.
            return "@" + tag.Name;
        }
    }
}
