/*
 * Reads the parts of a test management ParameterizedString through reflection on its non-public
 * m_parts field and Parse method. On that it builds a list of parameter names, and it also turns
 * the string into an HtmlString.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public static class ParameterizedStringExtensions
    {
        public static HtmlString ToHtmlString(this ParameterizedString parameterizedString)
        {
            // A null string maps to HtmlString.Empty rather than throwing.
            return parameterizedString == null ? HtmlString.Empty : new HtmlString(parameterizedString.ToString());
        }

        public static ParameterizedStringPart[] GetParts(this ParameterizedString parameterizedString)
        {
            // The field and the method are looked up by name on the runtime type. If either is
            // missing, the InvalidOperationException names that type's assembly-qualified name.
            var fieldInfo = parameterizedString.GetType().GetField("m_parts", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo == null)
                throw new InvalidOperationException("Could not found parts field in " + parameterizedString.GetType().AssemblyQualifiedName);

            var parts = (ParameterizedStringPart[])fieldInfo.GetValue(parameterizedString);

            // A null parts array means the string has not been parsed yet. Calling Parse fills the
            // field, which is then read again.
            if (parts == null)
            {
                var parseMethodInfo = parameterizedString.GetType().GetMethod("Parse", BindingFlags.Instance | BindingFlags.NonPublic);
                if (parseMethodInfo == null)
                    throw new InvalidOperationException("Could not found Parse method in " + parameterizedString.GetType().AssemblyQualifiedName);

                parseMethodInfo.Invoke(parameterizedString, null);

                parts = (ParameterizedStringPart[])fieldInfo.GetValue(parameterizedString);

                if (parts == null)
                    throw new InvalidOperationException($"Could not found parts value for {parameterizedString}");
            }

            return parts;
        }

        public static string[] GetParameterNames(this ParameterizedString parameterizedString)
        {
            // Only parameter parts not marked IgnoreValue count. Names come out in part order, and
            // repeats are kept.
            return parameterizedString.GetParts().Where(p => p.IsParameter && !p.IgnoreValue).Select(p => p.ParameterName).ToArray();
        }
    }
}
