/*
 * Plain holder for a feature file's project-relative path and type. Both are required, and a null
 * for either throws ArgumentNullException at construction.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class GenericFeatureFileInput : IFeatureFileInput
    {
        public string ProjectRelativePath { get; }
        public string Type { get; }

        public GenericFeatureFileInput(string projectRelativePath, string type)
        {
            ProjectRelativePath = projectRelativePath ?? throw new ArgumentNullException(nameof(projectRelativePath));
            Type = type ?? throw new ArgumentNullException(nameof(type));
        }
    }
}
