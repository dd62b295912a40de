/*
 * Pads step text with a space where a parameter sits at the very start or end, for both plain
 * strings and parsed ParameterizedText, and strips a leading pad again.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public static class VstsCompatibility
    {
        public static string AddWhitespacesWhenParameterIsAtTextBoundary(string text)
        {
            // Parameters are found as angle-bracket tokens, e.g. "<user> logs in" becomes " <user>
            // logs in"; both ends can be padded in one call.
            if (Regex.IsMatch(text, @"^\<[^\>]+\>"))
            {
                text = @" " + text;
            }
            if (Regex.IsMatch(text, @"\<[^\>]+\>$"))
            {
                text = text + @" ";
            }
            return text;
        }

        public static ParameterizedText AddWhitespacesWhenParameterIsAtTextBoundary(ParameterizedText text)
        {
            // First and Last throw on a text with no parts.
            var first = text.Parts.First();
            var last = text.Parts.Last();
            if (!first.IsParameter && !last.IsParameter)
            {
                return text;
            }
            var parts = text.Parts.AsEnumerable();
            if (first.IsParameter)
            {
                parts = parts.InsertBefore(ParameterizedTextPart.Literal(" "));
            }
            if (last.IsParameter)
            {
                parts = parts.AddAfter(ParameterizedTextPart.Literal(" "));
            }
            return new ParameterizedText(parts.ToArray());
        }

        /// <summary>
        /// Undoes only a leading pad before an @ parameter; TrimStart removes all leading
        /// whitespace, not just one space.
        /// </summary>
        public static string UndoAddWhitespacesWhenParameterIsAtTheBeginningOfStepText(string text)
        {
            if (text.StartsWith(" @"))
            {
                return text.TrimStart();
            }
            return text;
        }
    }
}
