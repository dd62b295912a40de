/*
 * Reference to one project source as a project-relative path plus a document type string.
 */
namespace BelroDor.Projects;

public interface ISourceReference
{
    string ProjectRelativePath { get; }
    string Type { get; }
}
