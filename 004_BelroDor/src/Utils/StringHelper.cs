/*
 * String extension helpers that strip shared indentation, lowercase a first letter and remove one
 * pair of enclosing characters.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.Utils
{
    public static class StringHelper
    {
        public static string RemoveIndentation(this string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Takes the shortest run of leading spaces and tabs among lines that hold a
            // non-whitespace character, so whitespace-only lines are skipped. Lines "    a" and "
            // b" give "  ", which is removed from every line that starts with it.
            var lastIndentation = Regex
                .Matches(text, @"^[ \t]*(?=\S)", RegexOptions.Multiline)
                .OfType<Match>()
                // select the indentation part
                .Select(m => m.Value)
                .OrderBy(i => i.Length)
                .FirstOrDefault();
            // An empty result means some line is not indented, so nothing is removed.
            if (string.IsNullOrEmpty(lastIndentation))
                return text;

            return Regex.Replace(
                text,
                "^" + Regex.Escape(lastIndentation),
                "",
                RegexOptions.Multiline);
        }

        public static string ToCamelCase(this string text)
        {
            if (text.Length > 0)
                text = text.Substring(0, 1).ToLower() + text.Substring(1);
            return text;
        }

        public static string TrimCharsAround(this string text, char startChar, char? endChar = null)
        {
            if (text == null)
                return null;

            char actualEndChar = endChar == null ? startChar : endChar.Value;
            // The length check keeps a lone character from counting as both ends.
            if (
                text.Length >= 2
                && text[0] == startChar
                && text[text.Length - 1] == actualEndChar
            )
                return text.Substring(1, text.Length - 2);
            else
                return text;
        }
    }
}
