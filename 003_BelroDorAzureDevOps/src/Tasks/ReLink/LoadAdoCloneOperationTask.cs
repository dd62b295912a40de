/*
 * Fetches the details of the clone operation whose ID is already stored in ReLinkContext and keeps
 * them there for later steps. It then traces the completion date, the destination Test Plan and
 * the suite-to-suite clone mapping. CloneOperationId must be set before Perform runs. A
 * BelroDorException from the lookup becomes FailedAndQuit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    [BelroDorTask(2, OnDemandResolved = true)]
    public class LoadAdoCloneOperationTask : BelroDorTaskBase
    {
        private readonly ReLinkContext _reLinkContext;
        private readonly TfsCloneManager _tfsCloneManager;

        public LoadAdoCloneOperationTask(ReLinkContext reLinkContext, TfsCloneManager tfsCloneManager)
        {
            _reLinkContext = reLinkContext;
            _tfsCloneManager = tfsCloneManager;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            try
            {
                CloneOperationIdentifier cloneOperationId = _reLinkContext.CloneOperationId;
                context.Tracer.TraceTaskStartMessage(this, $"Loading Clone Operation #{cloneOperationId} details...");

                // The result is written to the shared context, which later reads such as
                // DestinationTestPlanId depend on; the trace lines below read it back from there.
                _reLinkContext.CloneOperationDetails = _tfsCloneManager.LoadCloneOperation(cloneOperationId);

                context.Tracer.TraceTaskMessage(this, $"The Clone Operation was completed at {_reLinkContext.CloneOperationDetails.CompletionDate}, the destination Test Plan was #{_reLinkContext.CloneOperationDetails.DestinationPlanId} ({_reLinkContext.CloneOperationDetails.DestinationPlanName})");

                context.Tracer.TraceTaskMessage(this, GetSuiteCloneSummary(_reLinkContext.CloneOperationDetails.TestSuiteClones));
                context.Tracer.TraceTaskDoneMessage(this, "Done.");
                return TaskResult.Completed;
            }
            catch (BelroDorException taskException)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, taskException);
                return TaskResult.FailedAndQuit;
            }
        }

        /// <summary>
        /// Builds a header line plus one indented line per source/destination suite pair, for
        /// example "  #10 (Login) =&gt; #42 (Login)". An empty dictionary gives a single fixed
        /// sentence instead.
        /// </summary>
        private string GetSuiteCloneSummary(Dictionary<TestSuiteConfigReference, TestSuiteConfigReference> testSuiteClones)
        {
            if (!testSuiteClones.Any())
                return "No Test Suite clones detected";

            var sb = new StringBuilder();
            sb.AppendLine("Test Suite clones detected:");
            foreach (KeyValuePair<TestSuiteConfigReference, TestSuiteConfigReference> testSuiteClone in testSuiteClones)
            {
                sb.AppendLine($"  #{testSuiteClone.Key.Id} ({testSuiteClone.Key.Name}) => #{testSuiteClone.Value.Id} ({testSuiteClone.Value.Name})");
            }

            // TrimEnd drops the line break left by the last AppendLine, so the text does not end
            // with a newline.
            return sb.ToString().TrimEnd();
        }

    }
}
