/*
 * Holds the field id strings for work item fields and sorts ids by prefix. Ids starting with "__"
 * are internal to this tool, and ids starting with "System." or "Microsoft." in any letter case
 * are shared platform fields. Either kind counts as a system field.
 */
namespace BelroDor.Integration
{
    internal static class FieldIdentifiers
    {
        public const string BelroDorTestCaseSteps = "__testCaseSteps";
        public const string BelroDorTestCaseParameters = "__testCaseParameters";

        public const string BelroDorTestCaseSourceVersion = "__testCaseSourceVersion";
        public const string BelroDorTestCaseSourceHash = "__testCaseSourceHash";

        public const string BelroDorAddTestCaseSteps = "__addTestCaseSteps";

        public const string Title = "System.Title";
        public const string Tags = "System.Tags";

        public const string TeamProject = "System.TeamProject";

        public const string AdoState = "System.State";
        public const string AdoAreaPath = "System.AreaPath";
        public const string AdoIterationPath = "System.IterationPath";

        /// <summary>
        /// Letter case cannot matter for "__". A null id throws NullReferenceException here and in
        /// the other two checks.
        /// </summary>
        public static bool IsInternalField(string fieldId)
        {
            return fieldId.StartsWith("__");
        }

        private static bool IsSharedAdoField(string fieldId)
        {
            return fieldId.StartsWith("System.", System.StringComparison.InvariantCultureIgnoreCase) ||
                   fieldId.StartsWith("Microsoft.", System.StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Example: "__testCaseSteps" and "system.title" both give true, while "Custom.Priority"
        /// gives false.
        /// </summary>
        public static bool IsSystemField(string fieldId)
        {
            return IsInternalField(fieldId) || IsSharedAdoField(fieldId);
        }
    }
}
