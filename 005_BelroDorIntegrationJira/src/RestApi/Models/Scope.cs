/*
 * Scope of an item: PROJECT or TEMPLATE, plus optional project details.
 */
namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class Scope
    {
        public ScopeTypes Type { get; set; }

        public ProjectDetails Project { get; set; }

        public enum ScopeTypes
        {
            PROJECT,
            TEMPLATE
        }
    }
}
