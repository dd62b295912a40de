/*
 * String constants, each equal to its own name, for feature file input types.
 */
namespace BelroDor.AzureDevOps.Projects;

public static class FeatureFileInputTypes
{
    public const string Gherkin = nameof(Gherkin);
    public const string Unknown = nameof(Unknown);
}
