/*
 * Represents an artifact outside the configured tag or source file scope. Initialize always
 * returns false, so Perform never synchronizes it and only counts it. The overridden counter
 * records it as out of scope instead of skipped. Its start line is traced only in verbose mode.
 */
using System;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.WorkItemTracking;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class OutOfScopeLocalArtifactTask : ArtifactSyncTaskBase, IExcludedScenarioTask
    {
        private readonly string _reason;

        public OutOfScopeLocalArtifactTask(ArtifactSyncContext artifactSyncContext, string _reason, ILocalTestCaseTaskFactory localTestCaseTaskFactory) : base(artifactSyncContext, localTestCaseTaskFactory, ScenarioAction.Skipped)
        {
            this._reason = _reason;
        }

        protected override bool Initialize(CommandContext context)
        {
            if (context.Tracer.IsVerbose)
            {
                TraceStartMessage(context, LocalArtifact.Name, $"out of scope, skipped ({_reason})");
            }
            return false; // skip
        }

        protected override void Synchronize(CommandContext context)
        {
            // Not reachable through Perform, because Initialize always returns false.
            throw new NotSupportedException("Skipped task cannot be synchronized");
        }

        protected override void IncrementSkippedScenarios(CommandContext context)
        {
            context.SummaryAggregator.IncrementOutOfScope();
        }
    }
}
