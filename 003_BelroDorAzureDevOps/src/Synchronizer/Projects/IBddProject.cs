/*
 * Contract for a loaded BDD project: its type, default feature-file language, feature-file inputs
 * and folder, with GetFullPath turning a project-relative path into a full one.
 */
using System.Collections.Generic;
using System.Globalization;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public interface IBddProject
    {
        string Type { get; }
        CultureInfo DefaultFeatureFileLanguage { get; }
        IEnumerable<IFeatureFileInput> FeatureFiles { get; }
        bool IsSpecFlowProject { get; }
        string ProjectFolder { get; }
        string GetFullPath(string projectRelativePath);
    }
}
