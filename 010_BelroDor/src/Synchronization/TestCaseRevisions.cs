/*
 * Lazily pages through a work item's update history from newest to oldest, using a caller-supplied
 * fetch function. The updates are cached in _updates, so a later enumeration replays the cached
 * ones before loading anything older.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Synchronization
{
    public class TestCaseRevisions
    {
        private List<TestCaseUpdate> _updates;
        private readonly ManagedWorkItemIdentifier _workItemId;
        private readonly int _lastRevision;
        /// <summary>
        /// The fetch takes the work item, a count to take and a skipUntil position, and returns the
        /// updates in ascending order.
        /// </summary>
        private readonly Func<(ManagedWorkItemIdentifier workItemId, int take, int skipUntil), List<TestCaseUpdate>> _getUpdates;

        public TestCaseRevisions(ManagedWorkItemIdentifier workItemId, Func<(ManagedWorkItemIdentifier workItemId, int take, int skipUntil), List<TestCaseUpdate>> getUpdates, int? lastRevision = null)
        {
            _workItemId = workItemId;
            _lastRevision = lastRevision ?? 0;
            _getUpdates = getUpdates;
        }

        public IEnumerable<TestCaseUpdate> GetUpdatesReverse()
        {
            // The first load requests 12 updates starting two before lastRevision. For
            // lastRevision 30, skipUntil is 28; for lastRevision 0 it is 0.
            int loadBufferSize = 2;

            if (_updates == null)
            {
                int takeCount = loadBufferSize + 10;
                int skipUntil = Math.Max(_lastRevision - loadBufferSize, 0);
                List<TestCaseUpdate> updatesResult = _getUpdates((_workItemId, takeCount, skipUntil));

                var allUpdates = updatesResult;
                // A full batch suggests more updates follow, so the next fetch continues from the
                // last update's SkipUntilThis until a batch comes back short.
                while (updatesResult.Count >= takeCount)
                {
                    updatesResult = _getUpdates((_workItemId, takeCount, allUpdates.Last().SkipUntilThis));
                    allUpdates.AddRange(updatesResult);
                }

                // The batches arrive oldest first and are reversed so the cache begins with the
                // newest update.
                _updates = new List<TestCaseUpdate>(allUpdates.AsEnumerable().Reverse());
            }

            foreach(var update in _updates)
                yield return update;

            if (_updates.Count == 0)
                yield break;

            // Older updates are loaded below the oldest cached UpdateId. For UpdateId 10, the 9
            // earlier updates remain.
            int remainingItems = _updates.Last().UpdateId - 1;
            while (remainingItems > 0)
            {
                // The window doubles on each pass (4, 8, 16 and so on, capped at 200). With 9
                // remaining, the first pass gives skipUntil 5 and takeCount 4.
                loadBufferSize = Math.Min(loadBufferSize * 2, 200);
                int skipUntil = Math.Max(remainingItems - loadBufferSize, 0);
                int takeCount = remainingItems - skipUntil;

                var updates = _getUpdates((_workItemId, takeCount, skipUntil)).AsEnumerable().Reverse().ToArray();
                _updates.AddRange(updates);
                remainingItems = _updates.Last().UpdateId - 1;

                // An empty batch ends the loop, because otherwise remainingItems would stay the
                // same.
                if (updates.Length == 0)
                    break;

                // Loading is lazy, so a caller that stops enumerating early never fetches older
                // windows.
                foreach (var update in updates)
                    yield return update;
            }
        }

        public class TestCaseUpdate
        {
            public int UpdateId { get; set; }
            public string HistoryComment { get; set; }
            /// <summary>
            /// Used as the skipUntil position for the next forward page while the first load is
            /// running.
            /// </summary>
            public int SkipUntilThis { get; set; }
        }
    }
}
