/*
 * Escapes each @ in step text by quoting it, and turns parameter names into trimmed, hyphenated
 * names.
 */
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public static class TestCaseStepEscaping
    {
        public static string EscapeStepText(string text)
        {
            return text.Replace("@", "'@'");
        }
        public static string EscapeParameterName(string parameterName)
        {
            return parameterName.Trim().Replace(" ", "-");
        }
    }
}
