/*
 * String helpers for logical paths that accept both '/' and '\' as separators and never touch the
 * file system.
 */
using System;
using System.Text.RegularExpressions;

namespace BelroDor.Utils
{
    internal static class LogicalPathUtils
    {
        public static string GetName(this string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // Uses whichever separator comes last, so "a/b\c.txt" gives "c.txt". A trailing
            // separator gives "".
            var lastSeparatorPosition = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            if (lastSeparatorPosition < 0)
                return path;

            return path.Substring(lastSeparatorPosition+1);
        }

        public static string GetFolder(this string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            // Unlike GetName, an empty path gives null, while a bare name with no separator gives
            // "". "/b" gives "".
            if (string.IsNullOrEmpty(path))
                return null;

            var lastSeparatorPosition = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            if (lastSeparatorPosition < 0)
                return string.Empty;

            return path.Substring(0, lastSeparatorPosition);
        }

        public static string GetNameWithoutExtension(this string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            var name = GetName(path);
            var lastDotPosition = name.LastIndexOf('.');
            // A dot at position 0 is not treated as an extension, so ".gitignore" stays whole,
            // while "a.tar.gz" becomes "a.tar".
            if (lastDotPosition <= 0)
                return name;

            return name.Substring(0, lastDotPosition);
        }

        public static string NormalizePath(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            path = path.Replace('\\', '/');
            // Removes whitespace around each separator, so "a \ b" becomes "a/b". Repeated
            // separators are not collapsed.
            path = Regex.Replace(path, @"\s*\/\s*", "/");

            return path;
        }

        public static string Combine(string path1, string path2)
        {
            if (path1 == null)
                throw new ArgumentNullException(nameof(path1));
            if (path2 == null)
                throw new ArgumentNullException(nameof(path2));

            if (string.IsNullOrEmpty(path1))
                return path2;

            if (string.IsNullOrEmpty(path2))
                return path1;

            // Exactly one '/' ends up at the joint: "a/" and "\b" give "a/b". Separators elsewhere
            // are left unchanged.
            return path1.TrimEnd('/', '\\') + '/' + path2.TrimStart('/', '\\');
        }
    }
}
