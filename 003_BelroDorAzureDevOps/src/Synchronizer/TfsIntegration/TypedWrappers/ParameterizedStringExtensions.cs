/*
 * Converts a test management ParameterizedString to HtmlString and lists its parameter names. The
 * names come from the object's non-public m_parts array, read through reflection. If that array is
 * still empty, the non-public Parse method is invoked first to fill it.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public static class ParameterizedStringExtensions
    {
        public static HtmlString ToHtmlString(this ParameterizedString parameterizedString)
        {
            // A null input maps to HtmlString.Empty instead of a null result.
            return parameterizedString == null ? HtmlString.Empty : new HtmlString(parameterizedString.ToString());
        }

        public static ParameterizedStringPart[] GetParts(this ParameterizedString parameterizedString)
        {
            var partsField = parameterizedString.GetType().GetField("m_parts", BindingFlags.NonPublic | BindingFlags.Instance);
            // A missing field, a missing Parse method or a part list that stays null all raise
            // InvalidOperationException naming the type or value.
            if (partsField == null)
                throw new InvalidOperationException("Could not found parts field in " + parameterizedString.GetType().AssemblyQualifiedName);
            var parts = (ParameterizedStringPart[]) partsField.GetValue(parameterizedString);
            if (parts == null)
            {
                // we must call the Parse method explicitly -> try reflection
                var parseMethod = parameterizedString.GetType().GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Instance);
                if (parseMethod == null)
                    throw new InvalidOperationException("Could not found Parse method in " + parameterizedString.GetType().AssemblyQualifiedName);
                parseMethod.Invoke(parameterizedString, null);
                parts = (ParameterizedStringPart[]) partsField.GetValue(parameterizedString);
                if (parts == null)
                    throw new InvalidOperationException($"Could not found parts value for {parameterizedString}");
            }
            return parts;
        }

        public static string[] GetParameterNames(this ParameterizedString parameterizedString)
        {
            // Keeps only parameter parts whose value is not ignored, in their original order; a
            // parameter used twice is listed twice.
            return parameterizedString.GetParts()
                .Where(p => p.IsParameter && !p.IgnoreValue)
                .Select(p => p.ParameterName)
                .ToArray();
        }

    }
}
