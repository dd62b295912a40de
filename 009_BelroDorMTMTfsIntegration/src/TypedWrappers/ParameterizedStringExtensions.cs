/*
 * Extension methods that read a test management ParameterizedString in three ways. ToPlainText
 * returns its text with markup tags stripped, GetParts returns its internal array of parts, and
 * GetParameterNames returns the list of its parameter names. GetParameterNames depends on
 * GetParts, which reaches into the type's non-public members by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.MTM.TfsIntegration.TypedWrappers
{
    public static class ParameterizedStringExtensions
    {
        /// <summary>
        /// Matches any opening or closing tag. In "&lt;b&gt;Step&lt;/b&gt; one" both tags are
        /// removed, giving "Step one".
        /// </summary>
        private static readonly Regex HtmlTagRe = new Regex("<\\/?[^>]+>");

        public static string ToPlainText(this ParameterizedString parameterizedString)
        {
            return HtmlTagRe.Replace(parameterizedString.ToString(), "").Trim();
        }

        /// <summary>
        /// This method uses reflection as a workaround to access the parts of the parameterized string.
        /// </summary>
        public static ParameterizedStringPart[] GetParts(this ParameterizedString parameterizedString)
        {
            // Reads the non-public instance field m_parts. If the type has no such field, the
            // lookup returns null and an InvalidOperationException follows.
            var field = parameterizedString.GetType().GetField("m_parts", BindingFlags.Instance | BindingFlags.NonPublic);

            if (field == null)
                throw new InvalidOperationException(string.Format("Could not found parts field in {0}", parameterizedString.GetType().AssemblyQualifiedName));

            var parts = (ParameterizedStringPart[])field.GetValue(parameterizedString);
            // A null field value triggers the type's non-public Parse method, and then the field
            // is read again.
            if (parts == null)
            {
                var parseMethod = parameterizedString.GetType().GetMethod("Parse", BindingFlags.Instance | BindingFlags.NonPublic);

                if (parseMethod == null)
                    throw new InvalidOperationException(string.Format("Could not found Parse method in {0}", parameterizedString.GetType().AssemblyQualifiedName));
                
                parseMethod.Invoke(parameterizedString, null);

                parts = (ParameterizedStringPart[])field.GetValue(parameterizedString);

                if (parts == null)
                    throw new InvalidOperationException(string.Format("Could not found parts value for {0}", parameterizedString));

            }
            return parts;
        }

        /// <summary>
        /// Gets the parameter names in the parameterized string.
        /// </summary>
        /// <param name="parameterizedString">the parameterized string</param>
        /// <returns></returns>
        public static string[] GetParameterNames(this ParameterizedString parameterizedString)
        {
            // Keeps the parts flagged as parameters whose values are not ignored, in text order. A
            // name used twice appears twice.
            return parameterizedString.GetParts().Where(p => p.IsParameter && !p.IgnoreValue).Select(p => p.ParameterName).ToArray();
        }

    }
}
