/*
 * Reads the .NET project file at the given path into a DotNetSyncProject.
 */
namespace BelroDor.Projects;

public interface IDotNetProjectReader
{
    DotNetSyncProject ReadProject(string projectFilePath);
}
