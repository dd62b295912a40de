/*
 * Prepares plain text for Markdown by wrapping URLs as links and turning line ends into Markdown
 * hard breaks.
 */
using System.Text.RegularExpressions;

namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    public class TextToMarkdownValueLoader : IFieldValueLoader
    {
        public const string MarkdownLineBreak = "  \n";

        public object LoadValueFromString(string value)
        {
            // Convert URLs into markdown links
            value = Regex.Replace(value, @"https?:\/\/(www\.)?[-a-zA-Z0-9@:%._\+~#=]{2,256}\.[a-z]{2,4}\b([-a-zA-Z0-9@:%_\+.~#?&//=]*[-a-zA-Z0-9@:%_\+~#?&//=])?",
                m => $"[{m.Value}]({m.Value})");

            // Two trailing spaces before the newline force a hard line break, and CRLF becomes LF.
            return Regex.Replace(value, @"\r?\n", MarkdownLineBreak);
        }
    }
}
