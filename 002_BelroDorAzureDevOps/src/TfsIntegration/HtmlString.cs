/*
 * Wraps an HTML string and offers tag stripping, an emptiness test on the raw value, and
 * conversion to the test-management ParameterizedString type.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class HtmlString
    {
        public static readonly HtmlString Empty = new HtmlString(string.Empty);

        public string Value { get; }

        public HtmlString(string value)
        {
            Value = value;
        }

        public override string ToString()
        {
            return Value;
        }

        /// <summary>
        /// Matches any opening or closing tag, meaning anything from '&lt;' up to the next '&gt;'.
        /// </summary>
        private static readonly Regex HtmlTagRe = new Regex(@"<\/?[^>]+>");

        public string ToPlainText()
        {
            // "<p> Hi </p>" becomes "Hi". Entities such as "&amp;" are left as they are.
            return HtmlTagRe.Replace(Value, "").Trim();
        }


        /// <summary>
        /// Tests the raw value, so "&lt;p&gt;&lt;/p&gt;" does not count as empty.
        /// </summary>
        public bool IsEmpty { get { return string.IsNullOrWhiteSpace(Value); } }
        public bool ContainsValue { get { return !IsEmpty; } }

        public ParameterizedString ToParameterizedString()
        {
            var parameterizedString = new ParameterizedString(Value);
            // Sets a non-public field, looked up by name, to the value with CRLF turned into LF.
            // If the field is not found, the object is returned as constructed.
            var fieldInfo = typeof(ParameterizedString).GetField("m_flowDocumentFormattedString", BindingFlags.Instance | BindingFlags.NonPublic);
            
            if (fieldInfo != null)
                fieldInfo.SetValue(parameterizedString, Value.Replace("\r\n", "\n"));

            return parameterizedString;
        }
    }
}
