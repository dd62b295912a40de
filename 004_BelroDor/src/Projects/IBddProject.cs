using System.Collections.Generic;
using System.Globalization;

namespace BelroDor.Projects;

/// <summary>
/// A project of behaviour/acceptance test containers (such as feature files).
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

    IEnumerable<ISourceFile> LocalTestContainerFiles { get; }

    string ProjectFolder { get; }

    string GetFullPath(string projectRelativePath);
}
