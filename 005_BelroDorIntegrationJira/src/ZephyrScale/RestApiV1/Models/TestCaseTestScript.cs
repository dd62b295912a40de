/*
 * Test script of a test case: its type, an optional id, free text and an array of steps.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class TestCaseTestScript
    {
        public TestCaseTestScriptType Type { get; set; }

        public int? Id { get; set; }

        public string Text { get; set; }

        public TestCaseStep[] Steps { get; set; }
    }
}
