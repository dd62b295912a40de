/*
 * Pairs a relation's display name with its reference name.
 */
namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class RelationType
    {
        public string Name { get; set; }

        public string ReferenceName { get; set; }
    }
}
