/*
 * A project under synchronization with its type, default culture and source references.
 * GetFullPath maps one of those references to a full path string.
 */
using System.Collections.Generic;
using System.Globalization;

namespace BelroDor.Projects;

public interface ISyncProject
{
    string Type { get; }
    CultureInfo DefaultCulture { get; }
    IEnumerable<ISourceReference> SourceReferences { get; }

    string GetFullPath(ISourceReference sourceReference);
}
