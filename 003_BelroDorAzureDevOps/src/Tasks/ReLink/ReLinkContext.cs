/*
 * Shared state for a re-link run: the clone operation ID, its loaded details, and optional extra
 * Work Item clone pairs keyed by source ID.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    public class ReLinkContext
    {
        public CloneOperationIdentifier CloneOperationId { get; set; }

        // see LoadAdoCloneOperationTask
        public CloneOperationDetails CloneOperationDetails { get; set; }

        /// <summary>
        /// Throws NullReferenceException until CloneOperationDetails has been loaded.
        /// </summary>
        public TestPlanIdentifier DestinationTestPlanId => CloneOperationDetails.DestinationPlanId;

        // see LoadAdditionalWorkItemClonesTask
        public Dictionary<string, string> WorkItemClones { get; set; }
    }
}
