/*
 * Holds the reference names of Azure DevOps work item fields that the integration reads, writes or
 * classifies. It also holds two internal keys that start with a double underscore and carry no
 * dotted prefix.
 */
namespace BelroDor.Integration.AzureDevOps
{
    internal class AdoFieldIdentifiers
    {
        public const string BelroDorAdoRev = "__adoRev";
        public const string BelroDorAdoWorkItem = "__adoWorkItem";
        /// <summary>
        /// AdoIntegrationServices matches these System.* and Microsoft.VSTS.* values against server
        /// reference names. In its restricted lists it does so with exact, case-sensitive Contains
        /// checks, so any change here must keep the server's casing.
        /// </summary>
        public const string Revision = "System.Rev";
        public const string Title = "System.Title";
        public const string State = "System.State";
        public const string AreaPath = "System.AreaPath";
        public const string IterationPath = "System.IterationPath";
        public const string Tags = "System.Tags";
        public const string AutomatedTestName = "Microsoft.VSTS.TCM.AutomatedTestName";
        public const string AutomatedTestStorage = "Microsoft.VSTS.TCM.AutomatedTestStorage";
        public const string AutomatedTestType = "Microsoft.VSTS.TCM.AutomatedTestType";
        public const string AutomatedTestId = "Microsoft.VSTS.TCM.AutomatedTestId";
        public const string AutomationStatus = "Microsoft.VSTS.TCM.AutomationStatus";
        public const string TeamProject = "System.TeamProject";
        public const string Steps = "Microsoft.VSTS.TCM.Steps";
        public const string LocalDataSource = "Microsoft.VSTS.TCM.LocalDataSource";
        public const string Parameters = "Microsoft.VSTS.TCM.Parameters";
        public const string ChangedDate = "System.ChangedDate";
        public const string CreatedDate = "System.CreatedDate";
        /// <summary>
        /// History feeds the save comment, and revisions' history comments are later scanned for
        /// the source-version marker.
        /// </summary>
        public const string History = "System.History";
        public const string WorkItemType = "System.WorkItemType";
        public const string Description = "System.Description";
        public const string AssignedTo = "System.AssignedTo";
        public const string Reason = "System.Reason";
        public const string Priority = "Microsoft.VSTS.Common.Priority";
        public const string AcceptanceCriteria = "Microsoft.VSTS.Common.AcceptanceCriteria";
    }
}
