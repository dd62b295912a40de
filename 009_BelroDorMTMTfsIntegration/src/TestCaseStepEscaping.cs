/*
 * Two string helpers: one wraps each @ in single quotes, the other trims a name and turns spaces
 * into hyphens, e.g. " a b " to "a-b".
 */
namespace BelroDor.MTM.TfsIntegration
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
