using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    // Converts plain text into html by replacing leading and consecutive spaces and tabs with
    // non-breaking spaces and adding html line breaks at the line ends.

    public class TextToHtmlValueLoader : IFieldValueLoader
    {
        /// <summary>
        /// Each tab counts as this many non-breaking spaces unless a subclass overrides GetTabSize.
        /// </summary>
        private const int TAB_SIZE = 2;

        public object LoadValueFromString(string value)
        {
            // Encoding runs first so the "&nbsp;" and "<br/>" inserted below are not escaped
            // themselves.
            value = WebUtility.HtmlEncode(value);

            // Replace any leading tabs or spaces on line start as these would otherwise be lost during rendering
            value = Regex.Replace(value, @"^(?<ws>[ \t]+)",
                m => string.Join("", Enumerable.Repeat("&nbsp;", GetSpaceCount(m.Groups["ws"].Value))),
                RegexOptions.Multiline);

            // Replace any instance of two or more consecutive spaces or tabs in the middle of a line to ensure correct formatting
            value = Regex.Replace(value, @"(?<ws>[ \t]{2,})",
                m => string.Join("", Enumerable.Repeat("&nbsp;", GetSpaceCount(m.Groups["ws"].Value))));

            // Replace any line end with an html break keeping the original line end
            value = Regex.Replace(value, @"\r?\n", m => "<br/>" + m.Value);

            return value;
        }

        protected virtual int GetTabSize()
        {
            return TAB_SIZE;
        }

        /// <summary>
        /// Width of a whitespace run, e.g. " \t " with tab size 2 gives 2 + 2 = 4.
        /// </summary>
        private int GetSpaceCount(string text)
        {
            return text.Count(c => c == ' ') + text.Count(c => c == '\t') * GetTabSize();
        }
    }
}
