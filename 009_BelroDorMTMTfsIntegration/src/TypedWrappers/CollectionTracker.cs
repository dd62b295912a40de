using System.Collections.Generic;
using System.Linq;

namespace BelroDor.MTM.TfsIntegration.TypedWrappers
{
    /// <summary>
    /// Tracks a collection by capturing the original and updated values.
    /// </summary>
    /// <typeparam name="T">Item type in the collection</typeparam>
    public class CollectionTracker<T>
    {
        /// <summary>
        /// This snapshot is taken once and never changes, so CalculateDiff always compares against
        /// the values passed to the constructor.
        /// </summary>
        private readonly T[] originalItems;
        public List<T> Items { get; }
        
        /// <summary>
        /// Returns true if there is a change in the tracked collection items.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                T[] addedItems, deletedItems;
                return CalculateDiff(out addedItems, out deletedItems);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CollectionTracker{T}"/>.
        /// </summary>
        /// <param name="items">The initial items.</param>
        public CollectionTracker(IEnumerable<T> items = null)
        {
            // A null item list starts the tracker empty, so the first diff reports every added
            // item.
            this.originalItems = items?.ToArray() ?? new T[] {};

            this.Items = new List<T>(this.originalItems); 
        }

        /// <summary>
        /// Calculate added and removed items.
        /// </summary>
        /// <param name="addedItems">added items (to add to TFS).</param>
        /// <param name="removedItems">removed items (to remove from TFS).</param>
        /// <returns>True if there are changes (to sync back)</returns>
        public bool CalculateDiff(out T[] addedItems, out T[] removedItems)
        {
            // Except is a set operation, so duplicates drop out. For original {1,2,2} and Items
            // {2,3,3}, added is {3} and removed is {1}; order changes and repeated items never
            // count as changes.
            addedItems = Items.Except(originalItems.Distinct()).ToArray();
            removedItems = originalItems.Except(Items.Distinct()).ToArray();
            return addedItems.Any() || removedItems.Any();
        }
    }
}
