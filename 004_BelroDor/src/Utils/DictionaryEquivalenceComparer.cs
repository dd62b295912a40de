/*
 * Equality comparer that treats two dictionaries as equal when they hold the same key-value pairs
 * in any order, through IsEquivalentTo over their entries.
 */
using System.Collections.Generic;

namespace BelroDor.Utils
{
    public class DictionaryEquivalenceComparer<TKey, TValue> : IEqualityComparer<IDictionary<TKey, TValue>>
    {
        public static readonly DictionaryEquivalenceComparer<TKey, TValue> Instance = new DictionaryEquivalenceComparer<TKey, TValue>();

        public bool Equals(IDictionary<TKey, TValue> x, IDictionary<TKey, TValue> y)
        {
            return x.IsEquivalentTo(y);
        }

        public int GetHashCode(IDictionary<TKey, TValue> obj)
        {
            // Equal dictionaries must have the same count, so the count is a valid hash, although
            // all dictionaries of the same size share it.
            return obj.Count;
        }
    }
}
