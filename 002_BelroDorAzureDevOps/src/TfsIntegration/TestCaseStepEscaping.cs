using System.Net;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public static class TestCaseStepEscaping
    {
        /// <summary>
        /// Method to escape the Test Steps XML fields
        /// </summary>
        public static string EscapeStepText(string text)
        {
            // Encoding runs first, so the added quotes stay literal. "a<b@c" becomes "a&lt;b'@'c".
            return WebUtility.HtmlEncode(text).Replace("@", "'@'");
        }


        /// <summary>
        /// Method to escape parameter names, except the '-' delimiter is allowed.
        /// When the name contains illegal character, it is replaced with '-'.
        /// </summary>
        /// <returns>The escaped parameter name</returns>
        public static string EscapeParameterName(string parameterName)
        {
            // Letters, digits, marks, format characters, underscores and dashes survive. Each
            // other character becomes one '-', so " a.b c " becomes "a-b-c".
            return Regex.Replace(
                parameterName.Trim(),
                "[^\\p{Lu}\\p{Ll}\\p{Lt}\\p{Lm}\\p{Lo}\\p{Nl}\\p{Nd}\\p{Pc}\\p{Pd}\\p{Mn}\\p{Mc}\\p{Cf}_]",
                "-"
            );
        }
    }
}
