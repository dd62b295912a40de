/*
 * Names work item field keys: keys starting with a double underscore for the tool's own values,
 * and System. or Microsoft. reference names for the service's fields, with predicates that
 * classify a key by its prefix.
 */
using System;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    static class FieldIdentifiers
    {
        /// <summary>
        /// Every key in this group starts with "__", so IsInternalField accepts it.
        /// </summary>
        public const string BelroDorTestCaseSteps = "__testCaseSteps";
        public const string BelroDorTestCaseParameters = "__testCaseParameters";
        public const string BelroDorTestCaseSourceVersion = "__testCaseSourceVersion";
        public const string BelroDorTestCaseSourceHash = "__testCaseSourceHash";
        public const string BelroDorAdoRev = "__adoRev";
        public const string BelroDorAdoWorkItem = "__adoWorkItem";
        /// <summary>
        /// Each of these begins with System. or Microsoft., so IsAdoField accepts them.
        /// </summary>
        public const string Revision = "System.Rev";
        public const string Title = "System.Title";
        public const string State = "System.State";
        public const string AreaPath = "System.AreaPath";
        public const string IterationPath = "System.IterationPath";
        public const string Tags = "System.Tags";
        public const string AutomatedTestName = "Microsoft.VSTS.TCM.AutomatedTestName";
        public const string AutomatedStorage = "Microsoft.VSTS.TCM.AutomatedTestStorage";
        public const string AutomatedTestType = "Microsoft.VSTS.TCM.AutomatedTestType";
        public const string AutomatedTestId = "Microsoft.VSTS.TCM.AutomatedTestId";
        public const string AutomationStatus = "Microsoft.VSTS.TCM.AutomationStatus";
        public const string TeamProject = "System.TeamProject";
        public const string Steps = "Microsoft.VSTS.TCM.Steps";
        public const string LocalDataSource = "Microsoft.VSTS.TCM.LocalDataSource";
        public const string Parameters = "Microsoft.VSTS.TCM.Parameters";
        public const string ChangedDate = "System.ChangedDate";
        public const string CreatedDate = "System.CreatedDate";
        public const string History = "System.History";
        public const string Type = "System.Type";
        public const string Description = "System.Description";

        /// <summary>
        /// Case-sensitive prefix check, e.g. "__adoRev" passes and "System.Rev" does not; a null
        /// fieldId throws.
        /// </summary>
        public static bool IsInternalField(string fieldId)
        {
            return fieldId.StartsWith("__");
        }

        /// <summary>
        /// Prefix match ignores case, so "system.title" also counts; a null fieldId throws.
        /// </summary>
        public static bool IsAdoField(string fieldId)
        {
            return fieldId.StartsWith("System.", StringComparison.InvariantCultureIgnoreCase) || fieldId.StartsWith("Microsoft.", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// True for any key that either predicate accepts, which covers every constant declared
        /// above.
        /// </summary>
        public static bool IsSystemField(string fieldId)
        {
            return IsInternalField(fieldId) || IsAdoField(fieldId);
        }
    }
}
