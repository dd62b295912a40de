/*
 * Turns a folder path into one that ends in exactly one directory separator; null or empty input
 * gives an empty string with no separator.
 */
using System;
using BelroDor.IO;

namespace BelroDor.Integration.FieldUpdaters.ValueLoaders
{
    public class AddFolderSeparatorLoader : IFieldValueLoader
    {
        public object LoadValueFromString(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Trailing separators of either kind are trimmed before one is appended, so "a/b//"
            // and "a/b" both end with a single separator.
            string sanitizedPath = Path.SanitizeDirectorySeparatorChar(value)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return sanitizedPath + Path.DirectorySeparatorChar;
        }
    }
}
