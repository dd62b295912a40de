using System;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    /// <summary>
    /// Wraps a string that holds HTML markup, such as a work item field value.
    /// </summary>
    public class HtmlString
    {
        private static readonly Regex HtmlTagRe = new Regex(@"<\/?[^>]+>");

        public string Value { get; }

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
            // Tags are removed with a simple pattern and entities are left encoded, e.g. "<p>a
            // &amp; b</p>" gives "a &amp; b".
            return HtmlTagRe.Replace(Value, "").Trim();
        }

        public static readonly HtmlString Empty = new HtmlString(string.Empty);

        /// <summary>
        /// Whitespace-only or null values count as empty.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Value);
        
        public bool ContainsValue => !IsEmpty;

        public ParameterizedString ToParameterizedString()
        {
            var result = new ParameterizedString(Value);
            //the ParameterizedString ctor does not set the m_flowDocumentFormattedString so we use reflection to set it
            var flowDocumentFormattedStringField =
                typeof(ParameterizedString).GetField("m_flowDocumentFormattedString",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            // Line endings are normalised to "\n" in the formatted copy; if the field cannot be
            // found, the plain constructor result is returned.
            flowDocumentFormattedStringField?.SetValue(result, Value.Replace("\r\n", "\n"));
            return result;
        }
    }
}
