/*
 * A sync project extended with the folder it lives in on the file system.
 */
namespace BelroDor.Projects;

public interface IFileSystemSyncProject : ISyncProject
{
    string ProjectFolder { get; }
}
