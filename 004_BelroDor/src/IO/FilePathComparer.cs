/*
 * Orders file paths by their folder and file segments, splitting on either slash. Folder segments
 * are compared pairwise over the shorter path's depth. If these all match, the path with fewer
 * segments sorts first, and equal depths fall back to the last segments. For example, "a/z.cs"
 * sorts before "a/c/d.cs".
 */
using System;
using System.Collections.Generic;
using BelroDor.Utils;

namespace BelroDor.IO
{
    public class FilePathComparer : IComparer<string>
    {
        public static readonly FilePathComparer Instance = new FilePathComparer();

        public int Compare(string x, string y)
        {
            // Each underscore is compared as if it were a slash, so "a_b" and "a/b" tie at this
            // level.
            int ComparePart(string p1, string p2)
            {
                p1 = p1.Replace('_', '/');
                p2 = p2.Replace('_', '/');
                return OrderingExtensions.SafeStringCompare(p1, p2);
            }
            
            // A null or empty path skips splitting, so it never reaches the segment indexing
            // below.
            if (String.IsNullOrEmpty(x) || String.IsNullOrEmpty(y))
            {
                return OrderingExtensions.SafeStringCompare(x, y);
            }

            var xParts = x.Split('/', '\\');
            var yParts = y.Split('/', '\\');
            int minLength = Math.Min(xParts.Length, yParts.Length);
            
            // The loop stops one short of minLength, so the shorter path's file name is never
            // compared here.
            for (int i = 0; i < minLength - 1; i++)
            {
                var compareResult = ComparePart(xParts[i], yParts[i]);

                if (compareResult != 0)
                {
                    return compareResult;
                }
            }

            // Only paths of equal depth reach the final name comparison.
            return xParts.Length < yParts.Length ? -1
                : xParts.Length > yParts.Length ? 1
                : ComparePart(xParts[minLength - 1], yParts[minLength - 1]);
        }
    }
}
