/*
 * Keeps a snapshot of the starting items next to an editable Items list, and reports what has been
 * added or removed since. Comparison uses T's default equality with set semantics, so order and
 * duplicate counts are ignored.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Integration.TestCaseManagement
{
    public class CollectionTracker<T>
    {
        private readonly T[] _originalItems;
        public List<T> Items { get; }

        public bool IsDirty
        {
            get
            {
                T[] _;
                return this.CalculateDiff(out _, out _);
            }
        }

        public CollectionTracker(IEnumerable<T> items = null)
        {
            _originalItems = items?.ToArray() ?? new T[0];
            this.Items = new List<T>(_originalItems);
        }

        /// <summary>
        /// Example: original [a, b, b] and Items [b, c, c] give added [c] and removed [a]. Original
        /// [a] and Items [a, a] give no change, so IsDirty is false.
        /// </summary>
        public bool CalculateDiff(out T[] addedItems, out T[] removedItems)
        {
            addedItems = this.Items.Except(_originalItems.Distinct()).ToArray();
            removedItems = _originalItems.Except(this.Items.Distinct()).ToArray();

            return addedItems.Any() || removedItems.Any();
        }
    }
}
