/*
 * Automated test type names as string constants.
 */
namespace BelroDor.Integration.AzureDevOps
{
    public static class AutomatedTestTypes
    {
        /// <summary>
        /// This is the only value that contains a space.
        /// </summary>
        public const string UnitTestTestType = "Unit Test";

        public const string Gherkin = "Gherkin";
        public const string SpecFlow = "SpecFlow";
        public const string Reqnroll = "Reqnroll";
    }
}
