using System;
using BelroDor.Configuration;
using BelroDor.IO;
using BelroDor.Plugins;
using BelroDor.Synchronization;

namespace BelroDor.Projects
{

    /// <summary>
    /// Arguments for project loaders. They carry the folder to scan, derived from the settings'
    /// base folder and the local configuration.
    /// </summary>
    public class SyncProjectLoaderArgs : ServiceArgs
    {
        public LocalConfiguration LocalConfiguration => CommandContext.Settings.Configuration.Local;
        public string BaseFolder { get; }

        public SyncProjectLoaderArgs(ICommandContext commandContext)
            : base(commandContext)
        {
            // A null base folder in the settings is rejected. A non-empty local Folder is then
            // combined with it, so base "/repo" and Folder "specs" give "/repo" combined with
            // "specs" as the scan folder.
            BaseFolder = commandContext.Settings.BaseFolder ?? throw new ArgumentNullException(nameof(commandContext),
                "The base folder in the settings cannot be null");
            if (!string.IsNullOrEmpty(LocalConfiguration.Folder))
            {
                BaseFolder = Path.Combine(BaseFolder, LocalConfiguration.Folder);
            }
        }

        public override string GetDescription()
        {
            return LocalConfiguration.ProjectType + " synchronization project";
        }
    }
}
