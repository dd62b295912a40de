/*
 * Treats two dictionaries as equal when they hold the same key-value pairs in any order; the hash
 * is just the entry count, so equal dictionaries always hash alike.
 */
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Utils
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
            return obj.Count;
        }
    }
}
