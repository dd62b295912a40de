/*
 * Assembles one configuration object by deserializing several JSON files onto it in turn, so each
 * later file overrides values set by earlier ones. Load starts from the per-user file when it
 * exists, applies every belrodor.json found in ancestor folders from the outermost inward, then
 * applies the requested file. After each file, LoadWithIgnoreParentHandling may discard the layers
 * gathered so far or recurse into an explicit parent file. LoadSingle is the one step that reads a
 * file, records it in SourceFiles and rewrites path settings as absolute paths against that file's
 * folder. CheckPathExists and NormalizeDirectorySeparators are static helpers for the
 * configuration sections' checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace BelroDor.AzureDevOps.Configuration
{
    /// <summary>
    /// Builds a configuration by layering files: user-specific file first, then parent-folder
    /// belrodor.json files from the outermost inward, then the given file, so later files override
    /// earlier ones.
    /// </summary>
    public class BelroDorConfigurationLoader
    {
        /// <summary>
        /// Used by LoadSingle to write a file's text onto an existing configuration object; the
        /// internal constructor lets another implementation be passed in.
        /// </summary>
        private readonly IConfigDeserializer _configDeserializer;

        /// <summary>
        /// Default per-user location, the LocalApplicationData folder plus BelroDor\belrodor.json;
        /// the constructor copies it into ActualUserConfigFilePath.
        /// </summary>
        public static readonly string UserConfigFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelroDor", "belrodor.json");
        public const string DefaultConfigFileName = "belrodor.json";

        /// <summary>
        /// The path LoadUserSpecificBase actually checks; the internal setter lets code in this
        /// assembly point the per-user layer elsewhere.
        /// </summary>
        public string ActualUserConfigFilePath { get; internal set; }

        public BelroDorConfigurationLoader() : this(new JsonNetConfigDeserializer())
        {
        }

        internal BelroDorConfigurationLoader(IConfigDeserializer configDeserializer)
        {
            this._configDeserializer = configDeserializer;
            this.ActualUserConfigFilePath = UserConfigFilePath;
        }

        /// <summary>
        /// Starts a fresh configuration with the given options and applies the per-user file only
        /// when it exists, adding UserSpecificConfigurationLoaded; a missing user file is not an
        /// error.
        /// </summary>
        private BelroDorConfiguration LoadUserSpecificBase(BelroDorConfigurationLoadingOptions loadingOptions)
        {
            var config = new BelroDorConfiguration();
            config.LoadingOptions = loadingOptions;

            if (File.Exists(this.ActualUserConfigFilePath))
            {
                LoadSingle(this.ActualUserConfigFilePath, config);
                config.LoadingOptions |= BelroDorConfigurationLoadingOptions.UserSpecificConfigurationLoaded;
            }

            return config;
        }

        /// <summary>
        /// The requested file must exist, because LoadSingle throws otherwise, while ancestor files
        /// are used only when present. Reverse turns the nearest-first walk into outermost-first,
        /// e.g. C:\belrodor.json before C:\a\belrodor.json, so the nearer file wins.
        /// </summary>
        public BelroDorConfiguration Load(string configFilePath, BelroDorConfigurationLoadingOptions loadingOptions = BelroDorConfigurationLoadingOptions.UnknownSource)
        {
            BelroDorConfiguration config = LoadUserSpecificBase(loadingOptions);

            foreach (var parentConfig in GetParentConfigFiles(configFilePath).Reverse().ToArray())
            {
                LoadWithIgnoreParentHandling(loadingOptions, parentConfig, ref config);

                config.LoadingOptions |= BelroDorConfigurationLoadingOptions.ParentConfigurationLoaded;
            }

            LoadWithIgnoreParentHandling(loadingOptions, configFilePath, ref config);

            return config;
        }

        /// <summary>
        /// config is passed by ref because both branches replace the whole object, which drops
        /// every layer gathered before this file.
        /// </summary>
        private void LoadWithIgnoreParentHandling(BelroDorConfigurationLoadingOptions loadingOptions, string configFilePath, ref BelroDorConfiguration config)
        {
            LoadSingle(configFilePath, config);

            // With ignoreParentConfig set, loading restarts from the per-user layer alone and this
            // file is applied again, so ancestor-folder files loaded earlier are thrown away.
            if (config.ToolSettings.IgnoreParentConfig)
            {
                config = LoadUserSpecificBase(loadingOptions);
                LoadSingle(configFilePath, config);
                // Reset so the value left on the shared object does not trigger another restart
                // after the next file is deserialized onto it.
                config.ToolSettings.IgnoreParentConfig = false;
            }
            else if (config.ToolSettings.ParentConfig != null)
            {
                // LoadSingle has already made parentConfig absolute against this file's folder.
                // The recursive Load layers the user file, the parent's own ancestors and the
                // parent, then this file is applied again so its values stay on top.
                config = Load(config.ToolSettings.ParentConfig, loadingOptions | BelroDorConfigurationLoadingOptions.ParentConfigurationLoaded);
                LoadSingle(configFilePath, config);

                // Cleared so the next file layered onto this object does not recurse into the same
                // parent again.
                config.ToolSettings.ParentConfig = null;
            }
        }

        /// <summary>
        /// Lazily walks up from the folder above the config file's own folder, yielding each
        /// existing belrodor.json, nearest first; the file's own folder is skipped.
        /// </summary>
        private IEnumerable<string> GetParentConfigFiles(string configFilePath)
        {
            string folder = Path.GetDirectoryName(configFilePath);
            if (folder != null)
            {
                // A bare file name has an empty directory part, so the walk starts from the
                // current directory; a root path gives a null folder and yields nothing.
                var dir = new DirectoryInfo(folder.Length == 0 ? Directory.GetCurrentDirectory() : folder);
                dir = dir.Parent;
                while (dir != null)
                {
                    string parentConfigPath = Path.Combine(dir.FullName, DefaultConfigFileName);
                    if (File.Exists(parentConfigPath))
                        yield return parentConfigPath;
                    dir = dir.Parent;
                }
            }
        }

        /// <summary>
        /// Throws BelroDorConfigurationException for a missing file. The text is deserialized into
        /// the passed object, not a new one, and the layering in Load depends on that.
        /// </summary>
        public void LoadSingle(string configFilePath, BelroDorConfiguration config)
        {
            if (!File.Exists(configFilePath))
                throw new BelroDorConfigurationException($"The specified config file '{configFilePath}' does not exist. To create a new config file, use the 'init' command (e.g. 'dotnet belrodor init' or 'BelroDor4AzureDevOps.exe init'). ");

            var folder = Path.GetDirectoryName(configFilePath) ?? throw new BelroDorConfigurationException($"The specified config file '{configFilePath}' does not contain a folder.");

            string configFileContent = File.ReadAllText(configFilePath);
            _configDeserializer.DeserializeTo(configFileContent, config);

            config.SourceFiles.Add(configFilePath);
            // Set before the path fixes below, which resolve against it. Paths already made
            // absolute by earlier files stay unchanged, because Path.Combine returns an absolute
            // second argument as it is.
            config.ConfigurationBaseFolder = folder;

            config.Local.FeatureFileSource.FilePath = EnsureFullPath(config, c => c.Local.FeatureFileSource.FilePath);
            config.Local.FeatureFileSource.Folder = EnsureFullPath(config, c => c.Local.FeatureFileSource.Folder, true);

            config.ToolSettings.LicensePath = EnsureFullPath(config, c => c.ToolSettings.LicensePath);
            config.ToolSettings.LogFile = EnsureFullPath(config, c => c.ToolSettings.LogFile);
            config.ToolSettings.ParentConfig = EnsureFullPath(config, c => c.ToolSettings.ParentConfig);

            config.PublishTestResults.TestResult.FilePath = EnsureFullPath(config, c => c.PublishTestResults.TestResult.FilePath);

            config.SpecFlow.SpecFlowGeneratorFolder = EnsureFullPath(config, c => c.SpecFlow.SpecFlowGeneratorFolder, true);
        }

        private string? ExpandEnvironmentVariables(string? value)
        {
            if (value == null)
                return null;
            return Environment.ExpandEnvironmentVariables(value);
        }

        private string? EnsureFullPath(BelroDorConfiguration config, string? filePath)
        {
            if (filePath == null)
                return null;
            filePath = ExpandEnvironmentVariables(filePath);
            // Example: with base folder C:\proj, "%TEMP%\x.log" first gets its variable expanded,
            // and "logs\out.txt" becomes C:\proj\logs\out.txt.
            return Path.GetFullPath(Path.Combine(config.ConfigurationBaseFolder, filePath));

        }

        private string? EnsureFullPath(BelroDorConfiguration config, Expression<Func<BelroDorConfiguration, string?>> configAccessor, bool isFolder = false)
        {
            // Compiles the expression on every call just to read the current value from config.
            string? filePath = configAccessor.Compile()(config);
            return EnsureFullPath(config, filePath);
        }

        /// <summary>
        /// A null path means not configured and passes. Otherwise isFolder picks either a directory
        /// or a file existence test, and a failed test throws with the setting label.
        /// </summary>
        internal static void CheckPathExists(string? fullPath, string label, bool isFolder = false)
        {
            if (fullPath == null)
                return;

            if (!isFolder && !File.Exists(fullPath))
            {
                throw new BelroDorConfigurationException($"Unable to access file '{fullPath}'. Please make sure you specify a path for an existing file for the '{label}' setting.");
            }
            else if (isFolder && !Directory.Exists(fullPath))
            {
                throw new BelroDorConfigurationException($"Unable to access directory '{fullPath}'. Please make sure you specify a path for an existing directory for the '{label}' setting.");
            }
        }

        /// <summary>
        /// Turns both '/' and '\' into the separator of the running platform; null stays null.
        /// </summary>
        internal static string? NormalizeDirectorySeparators(string? path)
        {
            return path?.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
