/*
 * One step of a step-by-step test script, with its index, description, test data and expected
 * result.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class TestCaseStep
    {
        public int Index { get; set; }

        public string Description { get; set; }

        public string TestData { get; set; }

        public string ExpectedResult { get; set; }

    }
}
