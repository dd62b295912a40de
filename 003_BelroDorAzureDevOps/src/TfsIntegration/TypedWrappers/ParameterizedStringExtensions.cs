/*
 * Adds helpers to the test-management ParameterizedString: an HTML conversion that turns null into
 * an empty HtmlString, and reflection-based access to its private parsed parts, from which
 * parameter names are read.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public static class ParameterizedStringExtensions
    {
        public static HtmlString ToHtmlString(this ParameterizedString parameterizedString)
        {
            if (parameterizedString == null)
            {
                return HtmlString.Empty;
            }
            return new HtmlString(parameterizedString.ToString());
        }

        public static ParameterizedStringPart[] GetParts(this ParameterizedString parameterizedString)
        {
            // Reads the non-public m_parts field by reflection; if the loaded assembly lacks that
            // field, this throws instead of returning null.
            var partsField = parameterizedString.GetType().GetField("m_parts", BindingFlags.NonPublic | BindingFlags.Instance);
            if (partsField == null)
            {
                throw new InvalidOperationException("Could not found parts field in " + parameterizedString.GetType().AssemblyQualifiedName);
            }
            var parts = (ParameterizedStringPart[])partsField.GetValue(parameterizedString);
            // A null array is treated as not yet parsed, so the private Parse method is invoked
            // once and the field is read again.
            if (parts == null)
            {
                var parseMethod = parameterizedString.GetType().GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Instance);
                if (parseMethod == null)
                {
                    throw new InvalidOperationException("Could not found Parse method in " + parameterizedString.GetType().AssemblyQualifiedName);
                }
                parseMethod.Invoke(parameterizedString, null);
                parts = (ParameterizedStringPart[])partsField.GetValue(parameterizedString);
                if (parts == null)
                {
                    throw new InvalidOperationException($"Could not found parts value for {parameterizedString}");
                }
            }
            return parts;
        }

        public static string[] GetParameterNames(this ParameterizedString parameterizedString)
        {
            // Keeps parameter parts not flagged IgnoreValue; a name used twice appears twice, as
            // nothing removes duplicates.
            return parameterizedString.GetParts().Where(p => p.IsParameter && !p.IgnoreValue).Select(p => p.ParameterName).ToArray();
        }
    }
}
