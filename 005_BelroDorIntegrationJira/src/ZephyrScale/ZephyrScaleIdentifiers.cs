/*
 * Shared string keys and a custom field name for this integration. The test run and test result
 * groups reuse the same strings, "version" and "iteration", so a value alone does not tell which
 * group it belongs to.
 */
#nullable disable

namespace BelroDor.Integration.Jira.ZephyrScale
{
    static class ZephyrScaleIdentifiers
    {
        public const string BelroDorSourceVersionCustomFieldName = "BelroDor-Source-Version";

        public const string TestRunDescription = "description";
        public const string TestRunIteration = "iteration";
        public const string TestRunVersion = "version";
        public const string TestRunFolder = "folder";

        public const string TestResultEnvironment = "environment";
        public const string TestResultVersion = "version";
        public const string TestResultIteration = "iteration";
    }
}
