/*
 * Azure DevOps work item field reference names, System.* for common fields and
 * Microsoft.VSTS.TCM.* for test case fields, held as constants for reading and writing fields by
 * name.
 */
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    /// <summary>
    /// No access modifier, so the class is internal to its assembly.
    /// </summary>
    static class FieldIdentifiers
    {
        public const string Revision = "System.Rev";
        public const string Title = "System.Title";
        public const string State = "System.State";
        public const string AreaPath = "System.AreaPath";
        public const string IterationPath = "System.IterationPath";
        /// <summary>
        /// Azure DevOps keeps all tags of a work item in this one field as a semicolon-separated
        /// string.
        /// </summary>
        public const string Tags = "System.Tags";
        public const string AutomatedTestName = "Microsoft.VSTS.TCM.AutomatedTestName";
        public const string AutomatedStorage = "Microsoft.VSTS.TCM.AutomatedTestStorage";
        public const string AutomatedTestType = "Microsoft.VSTS.TCM.AutomatedTestType";
        public const string AutomatedTestId = "Microsoft.VSTS.TCM.AutomatedTestId";
        public const string AutomationStatus = "Microsoft.VSTS.TCM.AutomationStatus";
        public const string TeamProject = "System.TeamProject";
        /// <summary>
        /// Azure DevOps stores a test case's steps in this field as XML.
        /// </summary>
        public const string Steps = "Microsoft.VSTS.TCM.Steps";
        public const string LocalDataSource = "Microsoft.VSTS.TCM.LocalDataSource";
        public const string Parameters = "Microsoft.VSTS.TCM.Parameters";
        public const string ChangedDate = "System.ChangedDate";
        public const string History = "System.History";
        public const string Description = "System.Description";
    }
}
