using System.Collections.Generic;
using System.Globalization;

namespace BelroDor.AzureDevOps.Projects;

/// <summary>
/// Represents a non-technical project, which includes behavior/acceptance tests (defined as test cases on AzDO). 
/// </summary>
public interface IBddProject
{
    /// <summary>
    /// A type signature string describing the project item types.
    /// </summary>
    string Type { get; }

    /// <summary>
    /// The default culture of the test cases and container files.
    /// </summary>
    CultureInfo DefaultCulture { get; }

    /// <summary>
    /// File objects for containers (feature files in Gherkin).
    /// </summary>
    IEnumerable<ISourceFile> LocalTestContainerFiles { get; }

    /// <summary>
    /// Base folder of the project. Specified in <see cref="BelroDorSection.BaseFolder"/> if not specified then the same folder as the configuration file.
    /// </summary>
    string ProjectFolder { get; }

    /// <summary>
    /// Gets the full path of a project relative path.
    /// </summary>
    string GetFullPath(string projectRelativePath);
}
