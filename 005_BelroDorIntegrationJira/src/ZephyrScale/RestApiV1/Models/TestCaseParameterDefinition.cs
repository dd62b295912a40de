/*
 * Names one test case parameter variable and gives its type as a string.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class TestCaseParameterDefinition
    {
        public string Name { get; set; }

        public string Type { get; set; }
    }
}
