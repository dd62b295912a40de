/*
 * Turns raw field strings into their final values through loaders registered by name in a BoDi
 * container. Two loaders swap path separators one way or the other, one only HTML-encodes, and one
 * also keeps spaces, tabs and line breaks visible in HTML. Each loader takes the raw string and
 * returns the converted object.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.Integration.FieldUpdaters
{
    public static class CommonValueLoaders
    {
        /// <summary>
        /// The string keys are the names each loader is resolved by, so they must stay stable.
        /// </summary>
        public static void Register(BoDi.IObjectContainer container)
        {
            container.RegisterTypeAs<UnixPathValueLoader, IFieldValueLoader>("Unix");
            container.RegisterTypeAs<WindowsPathValueLoader, IFieldValueLoader>("Windows");
            container.RegisterTypeAs<HtmlWhitespace, IFieldValueLoader>("HTML");
            container.RegisterTypeAs<HtmlEncode, IFieldValueLoader>("HtmlEncode");
        }
    }

    public class UnixPathValueLoader : IFieldValueLoader
    {
        public object LoadValueFromString(string value)
        {
            return value.Replace('\\', '/');
        }
    }

    public class WindowsPathValueLoader : IFieldValueLoader
    {
        public object LoadValueFromString(string value)
        {
            return value.Replace('/', '\\');
        }
    }

    public class HtmlWhitespace : IFieldValueLoader
    {
        private const int TAB_SIZE = 2;

        public object LoadValueFromString(string value)
        {
            value = System.Net.WebUtility.HtmlEncode(value);

            // Encoding must run first so the &nbsp; and <br/> markup added below is not itself
            // escaped. Leading indentation becomes one &nbsp; per space and TAB_SIZE per tab: "\t
            // x" gives four &nbsp;.
            value = Regex.Replace(value, @"^(?<ws>[ \t]+)",
                m => string.Join("", Enumerable.Repeat("&nbsp;", GetSpaceCount(m.Groups["ws"].Value))),
                RegexOptions.Multiline);
            // Catches runs of two or more spaces or tabs mid-line, so "a   b" gets three &nbsp;,
            // while single spaces stay breakable.
            value = Regex.Replace(value, @"(?<ws>[ \t]{2,})",
                m => string.Join("", Enumerable.Repeat("&nbsp;", GetSpaceCount(m.Groups["ws"].Value))));
            // The break is kept after each <br/>, so "\r\n" and "\n" both survive.
            value = Regex.Replace(value, @"\r?\n", m => "<br/>" + m.Value);

            return value;
        }

        /// <summary>
        /// Virtual so a subclass can change how many &amp;nbsp; one tab yields.
        /// </summary>
        protected virtual int GetTabSize() => TAB_SIZE;

        private int GetSpaceCount(string text) => text.Count(c => c == ' ') + text.Count(c => c == '\t') * GetTabSize();
    }

    public class HtmlEncode: IFieldValueLoader
    {
        public object LoadValueFromString(string value)
        {
            return System.Net.WebUtility.HtmlEncode(value);
        }
    }
}
