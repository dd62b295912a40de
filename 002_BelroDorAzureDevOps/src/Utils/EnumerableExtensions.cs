using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.Utils
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Same length and every distinct item occurs the same number of times in both, so a
        /// source with repeated items is equivalent to itself.
        /// </summary>
        public static bool IsEquivalentTo<T>(this IEnumerable<T> source, IEnumerable<T> other)
        {
            var sourceArray = source.ToArray();
            var otherArray = other.ToArray();
            int length = sourceArray.Length;
            return length == otherArray.Length && sourceArray.GroupBy(x => x).All(g => otherArray.Count(o => EqualityComparer<T>.Default.Equals(o, g.Key)) == g.Count());
        }

        /// <summary>
        /// Lazily yields the source followed by newItem.
        /// </summary>
        public static IEnumerable<T> AddAfter<T>(this IEnumerable<T> source, T newItem)
        {
            foreach (var item in source)
            {
                yield return item;
            }

            yield return newItem;
        }

        public static IEnumerable<T> InsertBefore<T>(this IEnumerable<T> source, T newItem)
        {
            yield return newItem;

            foreach (var item in source)
            {
                yield return item;
            }
        }
    }
}
