/*
 * Merges several test runs into the first run in the list by changing that run in place. It keeps
 * the earliest start, the latest finish and the first non-null name. Test results and attachments
 * are appended in list order.
 */
using System.Linq;

namespace BelroDor.PublishTestResults
{
    public class LocalTestRunMerger
    {
        public LocalTestRun Merge(System.Collections.Generic.List<LocalTestRun> localTestRuns)
        {
            if (localTestRuns.Count == 0)
            {
                // An empty list gives null, and a single run is returned unchanged.
                return null;
            }

            if (localTestRuns.Count == 1)
            {
                return localTestRuns[0];
            }

            // The caller's first run is modified and returned, not copied.
            var merged = localTestRuns[0];
            foreach (var localTestRun in localTestRuns.Skip(1))
            {
                // A missing time on the incoming run leaves the merged value as it is; starts of
                // 10:00 and 09:30 give 09:30.
                if (localTestRun.StartTime.HasValue
                    && merged.StartTime.HasValue)
                {
                    merged.StartTime = localTestRun.StartTime < merged.StartTime ? localTestRun.StartTime : merged.StartTime;
                }
                else if (localTestRun.StartTime.HasValue && !merged.StartTime.HasValue)
                {
                    merged.StartTime = localTestRun.StartTime;
                }

                if (localTestRun.FinishTime.HasValue && merged.FinishTime.HasValue)
                {
                    merged.FinishTime = localTestRun.FinishTime > merged.FinishTime ? localTestRun.FinishTime : merged.FinishTime;
                }
                else if (localTestRun.FinishTime.HasValue && !merged.FinishTime.HasValue)
                {
                    merged.FinishTime = localTestRun.FinishTime;
                }

                // Keeps the first non-null name in list order.
                merged.Name ??= localTestRun.Name;
                merged.TestResults.AddRange(localTestRun.TestResults);
                merged.Attachments.AddRange(localTestRun.Attachments);
            }

            return merged;
        }
    }
}
