/*
 * Reads an optional CSV file of source and target Work Item IDs, checks it, and stores the pairs
 * as a source-to-target dictionary in the shared ReLinkContext. With no file configured, the task
 * returns Skipped and leaves WorkItemClones untouched. ShouldLoadAdditionalWorkItemClones applies
 * the same test for callers outside the task. Every validation problem is raised as a
 * BelroDorException, which Perform turns into FailedAndQuit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tasks.Local;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    [BelroDorTask(2, OnDemandResolved = true)]
    public class LoadAdditionalWorkItemClonesTask : BelroDorTaskBase
    {
        private const string CSV_SOURCE_HEADER = "source";
        private const string CSV_TARGET_HEADER = "target";

        private readonly ReLinkContext _reLinkContext;
        private readonly CsvParser _csvParser;

        public LoadAdditionalWorkItemClonesTask(ReLinkContext reLinkContext, CsvParser csvParser)
        {
            _reLinkContext = reLinkContext;
            _csvParser = csvParser;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            string workItemClonesFile = context.Settings.Configuration.ReLink.WorkItemClonesFile;
            if (string.IsNullOrEmpty(workItemClonesFile))
                return TaskResult.Skipped;

            try
            {
                context.Tracer.TraceTaskStartMessage(this, $"Loading additional Work Item clones from '{workItemClonesFile}'...");

                var csvFile = _csvParser.ParseFile(workItemClonesFile);
                // Both header names must be present; any extra columns are allowed and ignored.
                if (csvFile.ColumnCount < 2 || 
                    !csvFile.Headers.Contains(CSV_SOURCE_HEADER) || 
                    !csvFile.Headers.Contains(CSV_TARGET_HEADER))
                {
                    throw new BelroDorException("The CSV file must contain a 'source' and a 'target' columns.");
                }

                // Each row is parsed as two integers and turned back into strings, so the
                // dictionary keys are normalized: a cell of " 0042 " becomes "42". A non-numeric
                // cell aborts the whole load and reports the row's "__lineno" value.
                var workItemClonePairs = csvFile.Rows
                    .Select(row =>
                    {
                        if (!int.TryParse(row[CSV_SOURCE_HEADER], out var source) ||
                            !int.TryParse(row[CSV_TARGET_HEADER], out var target))
                        {
                            throw new BelroDorException("CSV line " + row["__lineno"] + " must contain numeric Work Item IDs");
                        }

                        return new KeyValuePair<string, string>(source.ToString(), target.ToString()); 
                    })
                    .GroupBy(item => item.Key)
                    .ToArray();

                // Rows are grouped by source ID, and any source that appears more than once is
                // rejected even when every occurrence names the same target. For rows 5→9, 5→9 and
                // 7→8, the error lists "5".
                if (workItemClonePairs.Any(item => item.Count() > 1))
                {
                    throw new BelroDorException("The CSV file contains multiple clones for the following Work Items: " +
                        string.Join(", ", workItemClonePairs.Where(item => item.Count() > 1).Select(item => item.Key)));
                }

                // After the duplicate check each group holds exactly one pair, so First() is that
                // pair's target. A file with valid headers and no rows yields an empty dictionary
                // and "Loaded 0 clones."
                _reLinkContext.WorkItemClones = 
                    workItemClonePairs.ToDictionary(item => item.Key, item => item.First().Value);

                context.Tracer.TraceTaskDoneMessage(this, $"Loaded {_reLinkContext.WorkItemClones .Count} clones.");
                return TaskResult.Completed;
            }
            catch (BelroDorException belroDorException)
            {
                // Only BelroDorException is handled here; other exception types thrown while
                // parsing propagate out of Perform.
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, belroDorException);
                return TaskResult.FailedAndQuit;
            }
        }

        /// <summary>
        /// Uses the same null-or-empty test as the start of Perform, so callers can tell whether
        /// the task would do anything.
        /// </summary>
        public static bool ShouldLoadAdditionalWorkItemClones(SynchronizationContext context)
        {
            return !string.IsNullOrEmpty(context.Settings.Configuration.ReLink.WorkItemClonesFile);
        }
    }

}
