/*
 * Turns a folder path into a namespace prefix that ends in a dot.
 */
using System;
using System.Linq;
using BelroDor.IO;
using BelroDor.SpecFlow;

namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    public class ReqnrollToNamespaceWithDotLoader : IFieldValueLoader
    {
        public object LoadValueFromString(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Both separator kinds split the path into segments. Each segment goes through
            // ToIdentifier, then the segments are joined with dots and a final dot is appended.
            return String.Join(".", value.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Select(s => s.ToIdentifier())) +
                ".";
        }
    }
}
