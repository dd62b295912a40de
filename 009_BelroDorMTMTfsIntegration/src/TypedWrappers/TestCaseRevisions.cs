/*
 * Lazily fetches the history comment and changed date for each revision of one work item, caching
 * the results in an array indexed by revision number minus one. A missing revision triggers a
 * batched fetch that ends at the requested revision, and each batch is twice the size of the one
 * before. Walking backward from the latest revision therefore needs few requests.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using System;
using System.Linq;

namespace BelroDor.MTM.TfsIntegration.TypedWrappers
{
    /// <summary>
    /// Holds a single revision's number, the comment recorded in its history field, and its change
    /// time.
    /// </summary>
    public class TestCaseRevision {
        public int Revision { get; set; }
        public string HistoryComment { get; set; }
        public DateTime ChangedDate { get; set; }
    }

    public class TestCaseRevisions
    {
        private readonly WorkItemTrackingHttpClient workItemTrackingClient;
        private readonly TestCaseRevision[] revisions;
        private readonly int workItemId;
        /// <summary>
        /// This is the number of revisions fetched in the next batch. It starts at 2 and doubles
        /// after every load.
        /// </summary>
        private int loadBufferSize = 2;
        
        public TestCaseRevisions(WorkItem workItem, WorkItemTrackingHttpClient workItemTrackingClient) {
            this.workItemTrackingClient = workItemTrackingClient;
            workItemId = workItem.Id ?? 0;

            // The array has one slot per existing revision. A new item with no revision gets an
            // empty array, so any lookup throws.
            revisions = new TestCaseRevision[workItem.Rev ?? 0];
        }

        /// <summary>
        /// Revision numbers are 1-based, so any value from 1 to the revision count captured at
        /// construction is valid. Other values throw an index exception.
        /// </summary>
        public TestCaseRevision GetRevision(int rev) {
            if (revisions[rev - 1] == null)
            {
                LoadRevisions(rev);
            }
            return revisions[rev - 1];
        }

        private void LoadRevisions(int rev) {
            // With a buffer of 2 and rev 5, the first revision in the batch is 4, with top 2 and
            // skip 3, which fetches revisions 4 and 5. With the buffer then at 4 and rev 3, the
            // first revision is 1, with top 3 and skip 0.
            int revOfFirstItemInBatch = Math.Max(1, rev - loadBufferSize + 1);

            var tfsWorkItems = workItemTrackingClient.GetRevisionsAsync(
                id: workItemId,
                top: rev - revOfFirstItemInBatch + 1,
                skip: revOfFirstItemInBatch - 1,
                expand: WorkItemExpand.None).Result;

            foreach (var tfsWorkItem in tfsWorkItems)
            {
                object value;
                var workItem = new TestCaseRevision {
                    Revision = tfsWorkItem.Rev ?? 0,
                    HistoryComment = tfsWorkItem.Fields.TryGetValue("System.History", out value) ? (string)value : null,
                    ChangedDate = tfsWorkItem.Fields.TryGetValue(FieldIdentifiers.ChangedDate, out value) ? Convert.ToDateTime(value) : default(DateTime)
                };
                // Each revision is stored under its own number, so results fill the right slots
                // whatever order they arrive in.
                revisions[workItem.Revision - 1] = workItem;
            }

            loadBufferSize *= 2;
        }
    }
}
