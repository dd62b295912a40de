/*
 * Holds what AdoCloneManager.LoadCloneOperation returns for one clone operation: its id,
 * completion time, destination plan and the mapping of source suites to cloned suites.
 */
using System;
using System.Collections.Generic;
using BelroDor.Synchronization;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    public class CloneOperationDetails
    {
        public CloneOperationIdentifier Id { get; set; }
        public DateTime CompletionDate { get; set; }
        public TestPlanIdentifier DestinationPlanId { get; set; }
        public TestSuiteIdentifier[] SourceSuiteIds { get; set; }
        /// <summary>
        /// Key is the source suite and value is its clone; LoadAdoCloneOperationTask prints the
        /// pairs as key =&gt; value.
        /// </summary>
        public Dictionary<TestSuiteConfigReference, TestSuiteConfigReference> TestSuiteClones { get; set; }
        public string DestinationPlanName { get; set; }
    }
}
