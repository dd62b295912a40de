/*
 * Chooses the loader for a synchronization project. It registers the .NET project file loader and
 * then the feature folder loader as defaults. It also replaces the not-found error with one that
 * names the base folder and explains how to configure the source type.
 */
using System;
using System.Linq;
using BelroDor.Plugins;
using BelroDor.Utils;

namespace BelroDor.Projects
{
    public class SyncProjectLoaderProvider : ServiceProviderBase<ISyncProjectLoader, SyncProjectLoaderArgs>
    {
        public SyncProjectLoaderProvider()
        {
            // Both defaults have priority 0, so the project file loader is asked first. A custom
            // loader registered at 0 is asked after both, and one above 0 is asked before them.
            RegisterDefault(new DotNetBddProjectFileLoader());
            RegisterDefault(new FolderProjectLoader());
        }

        protected override BelroDorServiceNotFoundException GetServiceNotFoundException(SyncProjectLoaderArgs args, System.Collections.Generic.IEnumerable<ISyncProjectLoader> services)
        {
            return new BelroDorServiceNotFoundException(ErrorCode.ProjectServiceNotFound,
                $"Unable to process synchronization project ({args.GetDescription()}): could not find any source document to process in folder '{args.BaseFolder}'." +
                $" Please make sure you invoke BelroDor from the right folder and that you have configured the file source type correctly in 'local/projectType'." +
                $" For .NET project file source ('projectFile'), you have to invoke BelroDor from the folder where the .NET project file (.csproj) is located;" +
                $" for 'folder' source type you should have feature files in the current folder or one of its subfolders." +
                $"{Environment.NewLine}Available file source types: " + string.Join(", ", services.Select(s => s.ServiceDescription)),
                args);
        }
    }
}
