/*
 * Loads an optional CSV of extra work item clones into ReLinkContext.WorkItemClones, keyed by
 * source id with the clone id as the value. ReLinkLocalTestCaseTask later passes this map to
 * AdoCloneManager.FindClones. The static ShouldLoadAdditionalWorkItemClones predicate is what
 * AdoPrepareReLinkTask uses to decide whether to queue the task.
 */
using BelroDor.IntegrationInfrastructure;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    [BelroDorTaskAttribute(TaskExecutionPhase.PostInitializationPrepareAndCheck, OnDemandResolved = true)]
    public class LoadAdditionalWorkItemClonesTask : BelroDorTaskBase
    {
        private const string CSV_SOURCE_HEADER = "source";
        private const string CSV_TARGET_HEADER = "target";

        private readonly ReLinkContext _reLinkContext;
        private readonly CsvParser _csvParser;

        public LoadAdditionalWorkItemClonesTask(ReLinkContext reLinkContext,
            CsvParser csvParser)
        {
            _reLinkContext = reLinkContext;
            _csvParser = csvParser;
        }

        public override TaskResult Perform(CommandContext context)
        {
            string filePath = context.Settings.Configuration.ReLink.WorkItemClonesFile;

            // An empty or missing path skips the task and leaves WorkItemClones unset (null).
            if (string.IsNullOrEmpty(filePath))
            {
                // optional task
                return TaskResult.Skipped;
            }

            try
            {
                context.Tracer.TraceTaskStartMessage(this, $"Loading additional Work Item clones from '{filePath}'...");

                var csv = _csvParser.ParseFile(filePath);

                // Extra columns are allowed; only the 'source' and 'target' headers are required.
                if (csv.ColumnCount < 2 || !csv.Headers.Contains(CSV_SOURCE_HEADER) || !csv.Headers.Contains(CSV_TARGET_HEADER))
                {
                    throw new BelroDorException(ErrorCode.INVALID_ADDITIONAL_CLONE_CSV_HEADERS, "The CSV file must contain a 'source' and a 'target' columns.");
                }

                var items = csv.Rows.Select(row =>
                {
                    // Both cells must parse as integers, otherwise the whole file is rejected at
                    // the first bad row. Parsing happens lazily, while GroupBy runs.
                    if (!int.TryParse(row[CSV_SOURCE_HEADER], out var source) || !int.TryParse(row[CSV_TARGET_HEADER], out var target))
                    {
                        throw new BelroDorException(ErrorCode.NON_NUMERIC_WORK_ITEM_ID_CSV, "CSV line " + row["__lineno"] + " must contain numeric Work Item IDs");
                    }

                    // Round-tripping through int normalises the text; for example, "007" and "7"
                    // both become "7". Because of this, rows that differ only in formatting still
                    // collide as duplicates.
                    return new KeyValuePair<string, string>(source.ToString(), target.ToString());
                })
                .GroupBy(item => item.Key)
                .ToArray();

                // Any source listed more than once fails, even if the rows repeat the same target.
                // For example, rows 5→9 and 5→9 report Work Item 5.
                if (items.Any(item => item.Count() > 1))
                {
                    throw new BelroDorException(ErrorCode.MULTIPLE_CLONES_IN_CSV,
                        "The CSV file contains multiple clones for the following Work Items: " + string.Join(", ", items.Where(item => item.Count() > 1).Select(item => item.Key)));
                }

                // Each group has exactly one element after the duplicate check, so First() picks
                // that row's target.
                _reLinkContext.WorkItemClones = items.ToDictionary(item => item.Key, item => item.First().Value);

                context.Tracer.TraceTaskDoneMessage(this, $"Loaded {_reLinkContext.WorkItemClones.Count} clones.");

                return TaskResult.Success;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                return TaskResult.Fail;
            }
        }

        /// <summary>
        /// Mirrors the skip condition in Perform, so the task is queued only when a CSV path is
        /// configured.
        /// </summary>
        public static bool ShouldLoadAdditionalWorkItemClones(CommandContext context)
        {
            return !string.IsNullOrEmpty(context.Settings.Configuration.ReLink.WorkItemClonesFile);
        }
    }
}
