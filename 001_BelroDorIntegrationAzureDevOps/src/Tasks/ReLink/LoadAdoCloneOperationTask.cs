/*
 * Loads the details of the clone operation picked by DetectAdoCloneOperationTask and stores them
 * in ReLinkContext.CloneOperationDetails, where DestinationTestPlanId reads them later. It then
 * traces the completion date, the destination plan, and one line per cloned test suite. It depends
 * on CloneOperationId already being set in the shared context.
 */
using BelroDor.IntegrationInfrastructure;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelroDor.Tracing;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    [BelroDorTaskAttribute(TaskExecutionPhase.PostInitializationPrepareAndCheck, OnDemandResolved = true)]
    public class LoadAdoCloneOperationTask : BelroDorTaskBase
    {
        private readonly ReLinkContext _reLinkContext;
        private readonly AdoCloneManager _adoCloneManager;

        public LoadAdoCloneOperationTask(ReLinkContext reLinkContext,
            AdoCloneManager adoCloneManager)
        {
            _reLinkContext = reLinkContext;
            _adoCloneManager = adoCloneManager;
        }

        public override TaskResult Perform(CommandContext context)
        {
            try
            {
                // Set earlier by DetectAdoCloneOperationTask, from either the --cloneOpId option
                // or detection.
                var cloneOperationId = _reLinkContext.CloneOperationId;
                context.Tracer.TraceTaskStartMessage(this, $"Loading Clone Operation #{cloneOperationId} details...");
                _reLinkContext.CloneOperationDetails = _adoCloneManager.LoadCloneOperation(cloneOperationId);

                context.Tracer.TraceTaskMessage(this, $"The Clone Operation was completed at {_reLinkContext.CloneOperationDetails.CompletionDate}, the destination Test Plan was #{_reLinkContext.CloneOperationDetails.DestinationPlanId} ({_reLinkContext.CloneOperationDetails.DestinationPlanName})");
                context.Tracer.TraceTaskMessage(this, GetSuiteCloneSummary(_reLinkContext.CloneOperationDetails.TestSuiteClones));
                context.Tracer.TraceTaskDoneMessage(this, "Done.");

                return TaskResult.Success;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                return TaskResult.Fail;
            }
        }

        /// <summary>
        /// Produces a header line plus one line per pair. For example, suite 12 "Login" cloned to
        /// 34 "Login" gives "  #12 (Login) =&gt; #34 (Login)".
        /// </summary>
        private string GetSuiteCloneSummary(Dictionary<TestSuiteConfigReference, TestSuiteConfigReference> testSuiteClones)
        {
            // An empty mapping yields a single sentence instead of a bare header.
            if (!testSuiteClones.Any())
            {
                return "No Test Suite clones detected";
            }

            var sb = new StringBuilder();
            sb.AppendLine("Test Suite clones detected:");
            foreach (var binding in testSuiteClones)
            {
                sb.AppendLine($"  #{binding.Key.Id} ({binding.Key.Name}) => #{binding.Value.Id} ({binding.Value.Name})");
            }

            // TrimEnd drops the newline left by the last AppendLine, so the trace message does not
            // end with a blank line.
            return sb.ToString().TrimEnd();
        }
    }
}
