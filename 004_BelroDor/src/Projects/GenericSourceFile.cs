/*
 * Immutable source file reference holding a project-relative path and an input type. Both are
 * required, and null for either throws ArgumentNullException.
 */
#nullable enable
using System;

namespace BelroDor.Projects
{
    public class GenericSourceFile : ISourceFile
    {
        public GenericSourceFile(string projectRelativePath, string type)
        {
            ProjectRelativePath = projectRelativePath ?? throw new ArgumentNullException(nameof(projectRelativePath));
            Type = type ?? throw new ArgumentNullException(nameof(type));
        }

        public string ProjectRelativePath { get; }
        public string Type { get; }
    }
}
