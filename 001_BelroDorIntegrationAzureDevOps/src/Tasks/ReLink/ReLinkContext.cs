/*
 * Shared state that the re-link tasks fill one after another: the chosen clone operation, its
 * loaded details and the optional CSV clone map.
 */
using BelroDor.Synchronization;
using System.Collections.Generic;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    public class ReLinkContext
    {
        /// <summary>
        /// Valid only after CloneOperationDetails is set; before that, reading this dereferences
        /// null.
        /// </summary>
        public TestPlanIdentifier DestinationTestPlanId => CloneOperationDetails.DestinationPlanId;
        public CloneOperationIdentifier CloneOperationId { get; set; }
        public CloneOperationDetails CloneOperationDetails { get; set; }
        /// <summary>
        /// Stays null when no clone CSV is configured.
        /// </summary>
        public Dictionary<string, string> WorkItemClones { get; set; }
    }
}
