/*
 * Builds the tag as written in Gherkin, e.g. smoke becomes @smoke.
 */
namespace BelroDor.AzureDevOps.Parsing
{
    public static class LocalTestCaseTagExtensions
    {
        public static string GetNameWithAt(this ILocalTestCaseTag tag)
        {
            return "@" + tag.Name;
        }
    }
}
