/*
 * Wraps a string of markup. ToPlainText removes tags and trims the result, while IsEmpty and
 * ContainsValue test the raw value for null or whitespace-only content.
 */
using System.Text.RegularExpressions;

namespace BelroDor.Utils
{
    public class HtmlString
    {
        public static readonly HtmlString Empty = new HtmlString(string.Empty);

        public string Value { get; }

        /// <summary>
        /// Matches opening and closing tags, so "&lt;b&gt;x&lt;/b&gt;" becomes "x". Entities such
        /// as &amp;amp; are left as they are.
        /// </summary>
        private static readonly Regex HtmlTagRe = new Regex("<\\/?[^>]+>");

        public HtmlString(string value)
        {
            Value = value;
        }

        public override string ToString()
        {
            return Value;
        }

        public string ToPlainText()
        {
            return HtmlTagRe.Replace(Value, "").Trim();
        }

        public bool IsEmpty
        {
            get { return string.IsNullOrWhiteSpace(Value); }
        }

        public bool ContainsValue
        {
            get { return !IsEmpty; }
        }
    }
}
