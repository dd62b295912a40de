/*
 * Tracks a list against a snapshot of its starting items: callers edit Items freely, and
 * CalculateDiff compares it with the snapshot, which IsDirty reuses.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class CollectionTracker<T>
    {
        private readonly T[] _originalItems;

        public List<T> Items { get; }

        public bool IsDirty
        {
            get
            {
                return CalculateDiff(out _, out _);
            }
        }

        public CollectionTracker(IEnumerable<T> items = null)
        {
            _originalItems = (items?.ToArray()) ?? new T[0];
            Items = new List<T>(_originalItems);
        }

        public bool CalculateDiff(out T[] addedItems, out T[] removedItems)
        {
            // Except is a set difference, so duplicates collapse and reordering is no change:
            // original [1,2] and Items [2,1,3,3] give added [3] and removed [].
            addedItems = Items.Except(_originalItems.Distinct()).ToArray();
            removedItems = _originalItems.Except(Items.Distinct()).ToArray();
            return addedItems.Any() || removedItems.Any();
        }
    }
}
