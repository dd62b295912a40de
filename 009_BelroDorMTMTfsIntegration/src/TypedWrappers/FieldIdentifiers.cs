/*
 * Reference names of the work item fields that the test case wrapper reads and writes through its
 * field tracker. They are grouped as core system fields, automation association fields, and the
 * content fields that hold the steps, data and revision information.
 */
namespace BelroDor.MTM.TfsIntegration.TypedWrappers
{
    static class FieldIdentifiers
    {
        public const string Title = "System.Title";
        public const string State = "System.State";
        public const string AreaPath = "System.AreaPath";
        public const string IterationPath = "System.IterationPath";
        public const string Tags = "System.Tags";

        //Automation fields (required for automation only)
        public const string AutomatedTestName = "Microsoft.VSTS.TCM.AutomatedTestName";
        public const string AutomatedStorage = "Microsoft.VSTS.TCM.AutomatedTestStorage";
        public const string AutomatedTestType = "Microsoft.VSTS.TCM.AutomatedTestType";
        public const string AutomatedTestId = "Microsoft.VSTS.TCM.AutomatedTestId";
        public const string AutomationStatus = "Microsoft.VSTS.TCM.AutomationStatus";
        /// <summary>
        /// When a new test case is created, this field's value becomes the project argument of the
        /// create request.
        /// </summary>
        public const string TeamProject = "System.TeamProject";

        /// <summary>
        /// This field holds the steps XML, which is loaded into the lazy test base and written back
        /// by FlushSteps.
        /// </summary>
        public const string Steps = "Microsoft.VSTS.TCM.Steps";
        /// <summary>
        /// This field holds the local data source, stored as DataSet XML with its schema inline.
        /// </summary>
        public const string LocalDataSource = "Microsoft.VSTS.TCM.LocalDataSource";
        public const string Parameters = "Microsoft.VSTS.TCM.Parameters";
        public const string ChangedDate = "System.ChangedDate";
        public const string History = "System.History";
    }
}
