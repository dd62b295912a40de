namespace BelroDor.AzureDevOps.Projects;

public interface ISourceFile
{
    /// <summary>
    /// Project relative path of the behavior container (such as a feature file in Gherkin).
    /// </summary>
    string ProjectRelativePath { get; }
    string Type { get; }
}
