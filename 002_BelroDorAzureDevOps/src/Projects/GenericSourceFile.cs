/*
 * A source file path relative to its project plus a type label; both are required, and null for
 * either throws ArgumentNullException.
 */
using System;

namespace BelroDor.AzureDevOps.Projects
{
    public class GenericSourceFile : ISourceFile
    {
        public string ProjectRelativePath { get; }
        public string Type { get; }

        public GenericSourceFile(string projectRelativePath, string type)
        {
            ProjectRelativePath = projectRelativePath ?? throw new ArgumentNullException(nameof(projectRelativePath));
            Type = type ?? throw new ArgumentNullException(nameof(type));
        }
    }
}
