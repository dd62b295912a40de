/*
 * Service that loads a project from its arguments and describes where the project comes from.
 */
using BelroDor.AzureDevOps.Plugins;

namespace BelroDor.AzureDevOps.Projects;

public interface IBddProjectLoader : IService<BddProjectLoaderArgs>
{
    IBddProject LoadProject(BddProjectLoaderArgs args);
    string GetSourceDescription(BddProjectLoaderArgs args);
}
