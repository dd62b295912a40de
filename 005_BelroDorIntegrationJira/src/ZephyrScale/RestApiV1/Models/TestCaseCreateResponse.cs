/*
 * Response to creating a test case; it adds nothing to CreateResponse, so it carries only the new
 * key.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class TestCaseCreateResponse : CreateResponse
    {
    }
}
