/*
 * Keeps a snapshot of the starting items beside an editable Items list, and reports which items
 * were added or removed since then.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public class CollectionTracker<T>
    {
        private readonly T[] originalItems;
        public List<T> Items { get; }

        public CollectionTracker(IEnumerable<T> items = null)
        {
            originalItems = items?.ToArray() ?? new T[0];
            Items = new List<T>(originalItems);
        }

        public bool IsDirty
        {
            get
            {
                T[] addedItems, removedItems;
                return CalculateDiff(out addedItems, out removedItems);
            }
        }

        public bool CalculateDiff(out T[] addedItems, out T[] removedItems)
        {
            // This is a set difference, so order and duplicates do not count. For example,
            // original [1,2] with Items [2,1,1] gives no additions and no removals, so IsDirty is
            // false.
            addedItems = Items.Except(originalItems.Distinct()).ToArray();
            removedItems = originalItems.Except(Items.Distinct()).ToArray();
            return addedItems.Any() || removedItems.Any();
        }
    }
}
