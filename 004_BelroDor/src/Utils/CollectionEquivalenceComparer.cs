/*
 * An equality comparer for collections that defers to IsEquivalentTo and hashes by item count
 * alone, a hash that does not depend on the order of the items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Utils
{
    public class CollectionEquivalenceComparer<TCollection, TItem> : IEqualityComparer<TCollection>
        where TCollection : IEnumerable<TItem>
    {
        public static readonly CollectionEquivalenceComparer<TCollection, TItem> Instance = new CollectionEquivalenceComparer<TCollection, TItem>();
        
        public bool Equals(TCollection x, TCollection y)
        {
            return x.IsEquivalentTo(y);
        }

        public int GetHashCode(TCollection obj)
        {
            return obj.Count();
        }
    }
}
