/*
 * Picks an IBddProject loader for the configured feature file source, starting from three default
 * loaders: SpecFlow project file, folder and file list, the last reading from standard input. When
 * no loader fits, it builds an exception that explains where to invoke the tool and lists the
 * ServiceDescription of the loaders passed in.
 */
using System;
using System.Linq;
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Projects
{
    public class BddProjectLoaderProvider : ServiceProviderBase<IBddProjectLoader, BddProjectLoaderArgs>
    {
        public BddProjectLoaderProvider(IStdInReader stdInReader)
        {
            RegisterDefault(new SpecFlowProjectFileLoader());
            RegisterDefault(new FolderProjectLoader());
            RegisterDefault(new FileListProjectLoader(stdInReader));
        }

        /// <summary>
        /// Called by the base class when no service matches; the message embeds
        /// args.GetDescription() and the loader descriptions joined with commas.
        /// </summary>
        protected override BelroDorServiceNotFoundException GetServiceNotFoundException(BddProjectLoaderArgs args, System.Collections.Generic.IEnumerable<IBddProjectLoader> services)
        {
            return new BelroDorServiceNotFoundException($"Unable to process local file source ({args.GetDescription()}). Please make sure you invoke BelroDor from the right folder and that you have configured the file source type correctly in 'local/featureFileSource/type'. For .NET project file source ('projectFile'), you have to invoke BelroDor from the folder where the .NET project file (.csproj) is located; for 'folder' source type you should have feature files in the current folder or one of its subfolders.{Environment.NewLine}Available file source types: {string.Join(", ", services.Select(s => s.ServiceDescription))}", args);
        }
    }
}
