/*
 * Shared string constants naming the kinds of automated test.
 */
namespace BelroDor.Integration.TestCaseManagement
{
    public static class AutomatedTestTypes
    {
        public const string UnitTestTestType = "Unit Test";
        public const string Gherkin = "Gherkin";
        public const string SpecFlow = "SpecFlow";
    }
}
