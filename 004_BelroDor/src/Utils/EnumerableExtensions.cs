using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Utils
{
    public static class EnumerableExtensions
    {
        // This method returns true if enumerables are equal regardless of the order. Please note that during
        // enumeration of 'source' or 'other' the 'ToArray' method can be called resulting in immediate
        // iteration of the enumerable. You can't use it if the enumerable is 'infinite'.
        public static bool IsEquivalentTo<T>(this IEnumerable<T> source, IEnumerable<T> other)
        {
            // Both inputs are fully materialized, so neither sequence may be infinite.
            var sourceArray = source.ToArray();
            var otherArray = other.ToArray();
            var count = sourceArray.Length;
            // Every distinct item must occur the same number of times in both sequences, so repeated
            // items (e.g. [a,a,b] and [a,b,b]) are compared by their counts.
            return count == otherArray.Length && sourceArray.GroupBy(x => x).All(g => otherArray.Count(o => EqualityComparer<T>.Default.Equals(o, g.Key)) == g.Count());
        }

        /// <summary>
        /// A null source throws unless allowNullSource is set. Because the method is an iterator,
        /// the throw happens only when the result is enumerated.
        /// </summary>
        public static IEnumerable<T> AddAfter<T>(this IEnumerable<T> source, T newItem, bool allowNullSource=false)
        {
            if (!allowNullSource || source != null)
            {
                foreach (var sourceItem in source)
                {
                    yield return sourceItem;
                }
            }
            yield return newItem;
        }

        public static IEnumerable<T> InsertBefore<T>(this IEnumerable<T> source, T newItem, bool allowNullSource=false)
        {
            yield return newItem;
            if (!allowNullSource || source != null)
            {
                foreach (var sourceItem in source)
                {
                    yield return sourceItem;
                }
            }
        }

        /// <summary>
        /// Determines if all items are unique items so no duplicities are present.
        /// </summary>
        public static bool IsUnique<T>(this IEnumerable<T> source)
        {
            var itemsArray = source.ToArray();
            return itemsArray.Distinct().Count() == itemsArray.Length;
        }
    }
}
