/*
 * Service that loads a sync project from loader arguments and can describe that project.
 * CanProcess, inherited from IService, reports whether the arguments apply.
 */
using BelroDor.Plugins;
using System.Diagnostics.CodeAnalysis;

namespace BelroDor.Projects;

public interface ISyncProjectLoader : IService<SyncProjectLoaderArgs>
{
    ISyncProject LoadProject(SyncProjectLoaderArgs args);
    string GetProjectDescription(SyncProjectLoaderArgs args);
}
