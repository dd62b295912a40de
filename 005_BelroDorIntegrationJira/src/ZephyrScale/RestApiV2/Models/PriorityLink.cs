/*
 * Priority reference carrying only its inherited numeric id and Self value.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models
{
    public class PriorityLink : LinkWithNumericId
    {
    }
}
