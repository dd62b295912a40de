/*
 * Holds what is recorded about one clone operation: its identifier, completion time, destination
 * plan ID and name, source suite IDs, and a mapping between test suite configuration references.
 */
using System;
using System.Collections.Generic;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    public class CloneOperationDetails
    {
        public CloneOperationIdentifier Id { get; set; }

        public DateTime CompletionDate { get; set; }

        public TestPlanIdentifier DestinationPlanId { get; set; }
        public TestSuiteIdentifier[] SourceSuiteIds { get; set; }
        public Dictionary<TestSuiteConfigReference, TestSuiteConfigReference> TestSuiteClones { get; set; }
        public string DestinationPlanName { get; set; }
    }
}
