/*
 * Feature-file input contract with a project-relative path and a type string;
 * FeatureFileInputTypes holds the two known type constants.
 */
namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public static class FeatureFileInputTypes
    {
        public const string Gherkin = "Gherkin";
        public const string Unknown = "Unknown";
    }

    public interface IFeatureFileInput
    {
        string ProjectRelativePath { get; }
        string Type { get; }
    }
}
