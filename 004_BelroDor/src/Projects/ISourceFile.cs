namespace BelroDor.Projects;

/// <summary>
/// A source reference that is a file of the project (such as a feature file in Gherkin).
/// </summary>
public interface ISourceFile : ISourceReference
{
}
