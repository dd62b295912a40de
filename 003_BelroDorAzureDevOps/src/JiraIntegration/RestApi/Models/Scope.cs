/*
 * Scope model pairing a type with project details.
 */
namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models
{
    public class Scope
    {
        public enum ScopeTypes
        {
            /// <summary>
            /// With the shared settings, these enum names are written as the camelCase strings
            /// "project" and "template".
            /// </summary>
            PROJECT = 0,
            TEMPLATE = 1
        }

        public ScopeTypes Type { get; set; }
        public ProjectDetails Project { get; set; }
    }
}
