/*
 * Reads the project file at the given path into a DotNetBddProject.
 */
namespace BelroDor.AzureDevOps.Projects;

public interface IDotNetProjectReader
{
    DotNetBddProject ReadProject(string projectFilePath);
}
