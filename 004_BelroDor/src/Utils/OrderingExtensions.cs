/*
 * String ordering helpers that sort the same way whatever the runtime's default string comparer
 * is, plus path ordering through FilePathComparer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.IO;

namespace BelroDor.Utils
{
    /// <summary>
    /// This method should be used instead of 'OrderBy' for string ordering. The result is the same for .Net and Mono.
    /// </summary>
    public static class OrderingExtensions
    {
        /// <summary>
        /// Probed once when the type is initialised. If "B" sorts before "a", the default comparer
        /// puts upper case first, and the methods below switch to a case-insensitive invariant
        /// order with a case-sensitive tie-break.
        /// </summary>
        private static readonly bool InvariantOrdering = new[] { "a", "B" }.OrderBy(x => x).First() == "B";

        public static IOrderedEnumerable<string> SafeOrderBy(this IEnumerable<string> source)
        {
            return SafeOrderBy(source, x => x);
        }

        public static IOrderedEnumerable<TSource> SafeOrderBy<TSource>(this IEnumerable<TSource> source, Func<TSource, string> keySelector)
        {
            if (!InvariantOrdering)
            {
                return source.OrderBy(keySelector);
            }

            // The case-sensitive pass only orders keys that are equal when case is ignored, and it
            // orders them descending.
            return source.OrderBy(keySelector, StringComparer.InvariantCultureIgnoreCase)
                .ThenByDescending(keySelector, StringComparer.InvariantCulture);
        }

        public static int SafeStringCompare(string x, string y)
        {
            if (!InvariantOrdering)
            {
                return string.Compare(x, y, StringComparison.InvariantCulture);
            }

            // The tie-break here is ascending, whereas SafeOrderBy breaks ties descending.
            var compareResult = string.Compare(x, y, StringComparison.InvariantCultureIgnoreCase);
            if (compareResult != 0)
                return compareResult;

            return string.Compare(x, y, StringComparison.InvariantCulture);
        }

        public static IOrderedEnumerable<string> PathOrderBy(this IEnumerable<string> source)
        {
            // Path ordering does not depend on the probe; it always uses FilePathComparer.
            return source.OrderBy(x => x, FilePathComparer.Instance);
        }

        public static IOrderedEnumerable<TElement> PathOrderBy<TElement>(this IEnumerable<TElement> source, Func<TElement, string> keySelector)
        {
            return source.OrderBy(keySelector, FilePathComparer.Instance);
        }
    }
}
