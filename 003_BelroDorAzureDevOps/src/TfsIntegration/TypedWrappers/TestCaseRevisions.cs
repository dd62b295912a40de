/*
 * Lists a test case's revision history newest first, fetching only as much as the enumeration
 * consumes. The first call loads a small page near the last known revision, keeps paging forward
 * until a page comes back short, and caches the result in reverse order. Older updates are then
 * fetched in pages that double in size up to 200 and are appended to the same cache. A later
 * enumeration therefore replays the cache and resumes where the earlier one stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class TestCaseUpdate
    {
        public int UpdateId { get; set; }
        public string HistoryComment { get; set; }
    }

    public class TestCaseRevisions
    {
        private List<TestCaseUpdate> _updates;
        private readonly TestCaseIdentifier _workItemId;
        private readonly int _lastRevision;
        /// <summary>
        /// Takes the tuple (test case, top, skip) and returns the raw updates; the second
        /// constructor lets a caller supply this function directly.
        /// </summary>
        private readonly Func<(TestCaseIdentifier, int, int), List<WorkItemUpdate>> _getUpdates;

        public TestCaseRevisions(TestCaseIdentifier workItemId, int lastRevision, IWorkItemTrackingHttpClient workItemTrackingClient) 
            : this(workItemId, lastRevision, args => workItemTrackingClient.GetUpdates(args.Item1.GetExistingNumericId(), args.Item2, args.Item3))
        {
        }

        public TestCaseRevisions(TestCaseIdentifier workItemId, int lastRevision, Func<(TestCaseIdentifier, int, int), List<WorkItemUpdate>> getUpdates)
        {
            _workItemId = workItemId;
            _lastRevision = lastRevision;
            _getUpdates = getUpdates;
        }

        public IEnumerable<TestCaseUpdate> GetUpdatesReverse()
        {
            var loadBufferSize = 2;

            if (_updates == null)
            {
                var top = loadBufferSize + 10;
                // For lastRevision 20, this requests 12 updates after skipping 18; when
                // lastRevision is 2 or less, skip is clamped to 0.
                var skip = Math.Max(_lastRevision - loadBufferSize, 0);
                var updates = _getUpdates((_workItemId, top, skip));
                var allRawUpdates = updates;

                while (updates.Count >= top)
                {
                    // Paging continues while each page comes back full, and the Id of the last
                    // fetched update is used as the next skip value.
                    updates = _getUpdates((_workItemId, top, allRawUpdates.Last().Id));
                    allRawUpdates.AddRange(updates);
                }

                _updates = new List<TestCaseUpdate>(allRawUpdates.AsEnumerable().Reverse().Select(ToTestCaseUpdate));
            }

            foreach (var update in _updates)
            {
                yield return update;
            }

            if (_updates.Count == 0)
            {
                // We end here
                yield break;
            }

            // Continue with growing batches (at most 200) until we reach the beginning of the revision history
            var remainingItems = _updates.Last().UpdateId - 1;
            // Example: if the oldest cached UpdateId is 19, then 18 items remain; the first batch
            // size of 4 gives skip 14 and top 4, and the next batch doubles to 8.
            while (remainingItems > 0)
            {
                loadBufferSize = Math.Min(loadBufferSize * 2, 200);
                var skip = Math.Max(remainingItems - loadBufferSize, 0);
                var top = remainingItems - skip;
                var updates = _getUpdates((_workItemId, top, skip)).AsEnumerable().Reverse().Select(ToTestCaseUpdate).ToArray();

                _updates.AddRange(updates);
                remainingItems = _updates.Last().UpdateId - 1;
                // An empty page leaves remainingItems unchanged, so without this break the loop
                // would repeat the same request forever.
                if (updates.Length == 0)
                    break;

                foreach (var update in updates)
                    yield return update;
            }
        }

        private TestCaseUpdate ToTestCaseUpdate(WorkItemUpdate arg)
        {
            return new TestCaseUpdate
            {
                UpdateId = arg.Id,
                HistoryComment = arg.Fields != null && arg.Fields.TryGetValue("System.History", out var historyField) ? 
                    historyField.NewValue as string : null
            };
        }
    }
}
