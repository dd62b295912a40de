using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.TfsIntegration;

namespace BelroDor.AzureDevOps.Parsing;

/// <summary>
/// Represents a test case container (in Gherkin a feature file) containing many scenarios (test cases).
/// </summary>
public interface ILocalTestCaseContainer
{
    /// <summary>
    /// The project which this test case container is part of.
    /// </summary>
    IBddProject BddProject { get; }

    /// <summary>
    /// The file (project relative) where the container is located.
    /// </summary>
    ISourceFile SourceFile { get; }

    /// <summary>
    /// Name of the container (in Gherkin feature name).
    /// </summary>
    string Name { get; }

    /// <summary>
    /// The description after the title. Normally nonexistant for most formats.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// A list of test cases within the container (scenarios and scenario outlines in case of Gherkin).
    /// </summary>
    ILocalTestCase[] LocalTestCases { get; }

    /// <summary>
    /// The file updater allows you to modify the container content (in Gherkin feature file).
    /// You can update the tags of the feature file.
    /// </summary>
    ILocalTestCaseContainerUpdater Updater { get; }

    /// <summary>
    /// Keyword parser of the container.
    /// </summary>
    IKeywordParser KeywordParser { get; }

    /// <summary>
    /// Source code of the container.
    /// </summary>
    /// <returns></returns>
    string GetLocalTestCaseContainerSource();

    /// <summary>
    /// Source code of a specified test case container.
    /// </summary>
    /// <remarks>Returns the specified local test case source within a valid document structure.</remarks>
    string GetLocalTestCaseSource(ILocalTestCase localTestCase);
}
