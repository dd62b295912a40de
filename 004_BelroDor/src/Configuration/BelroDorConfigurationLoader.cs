/*
 * Merges JSON configuration files into one BelroDorConfiguration by deserializing each file onto
 * the same object in turn. Two toolSettings values change the stack. ignoreParentConfig restarts
 * from the per-user base with only the current file. parentConfig loads a named file with its own
 * layers recursively, passing down the chain of files already visited so cycles are caught. Right
 * after each file is read, its relative paths are resolved to full paths against that file's
 * folder. All disk access goes through IFileSystemActions, which RealFileSystemActions maps onto
 * System.IO.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace BelroDor.Configuration;

/// <summary>
/// Builds one configuration from layers: the per-user file first, then belrodor.json files from
/// ancestor folders (outermost first), then the requested file, so later files override earlier
/// ones.
/// </summary>
public class BelroDorConfigurationLoader : IBelroDorConfigurationLoader
{
    private readonly IConfigDeserializer _configDeserializer;

    public const string DefaultConfigFileName = "belrodor.json";

    /// <summary>
    /// Copied from the static UserConfigFilePath in the constructor, so changing the static value
    /// later does not affect loaders that already exist.
    /// </summary>
    public string ActualUserConfigFilePath { get; internal set; }
    public static string UserConfigFilePath { get; internal set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelroDor", "belrodor.json");

    protected IFileSystemActions FileSystemActions { get; }

    /// <summary>
    /// Pairs the file system with a JsonNetConfigDeserializer through the internal constructor,
    /// which lets code in the assembly supply another deserializer.
    /// </summary>
    public BelroDorConfigurationLoader(IFileSystemActions fileSystemActions)
        : this(fileSystemActions, new JsonNetConfigDeserializer())
    {
        FileSystemActions = fileSystemActions;
    }

    internal BelroDorConfigurationLoader(IFileSystemActions fileSystemActions, IConfigDeserializer configDeserializer)
    {
        FileSystemActions = fileSystemActions;
        _configDeserializer = configDeserializer;
        ActualUserConfigFilePath = UserConfigFilePath;
    }

    /// <summary>
    /// Starts every stack: a fresh configuration carrying the caller's options, with the per-user
    /// file layered on only if it exists. A missing user file is not an error, and the
    /// UserSpecificConfigurationLoaded flag then stays unset. It is called again when a file sets
    /// ignoreParentConfig, to drop everything loaded before.
    /// </summary>
    protected virtual BelroDorConfiguration LoadUserSpecificBase(BelroDorConfigurationLoadingOptions loadingOptions)
    {
        var result = new BelroDorConfiguration
            {
                LoadingOptions = loadingOptions
            };

        if (FileSystemActions.FileExists(ActualUserConfigFilePath))
        {
            LoadSingle(ActualUserConfigFilePath, result);
            result.LoadingOptions |= BelroDorConfigurationLoadingOptions.UserSpecificConfigurationLoaded;
        }

        return result;
    }

    public BelroDorConfiguration Load(string configFilePath, BelroDorConfigurationLoadingOptions loadingOptions = BelroDorConfigurationLoadingOptions.UnknownSource)
    {
        return LoadInternal(configFilePath, loadingOptions, []);
    }

    private BelroDorConfiguration LoadInternal(string configFilePath, BelroDorConfigurationLoadingOptions loadingOptions,
        string[] knownChildConfigFiles)
    {
        var result = LoadUserSpecificBase(loadingOptions);
        // ReSharper disable once RedundantAssignment
        result.CompatibilityVersion = null;
        // GetParentConfigFiles yields the nearest folder first, so reversing loads the outermost
        // ancestor first and lets nearer files override it. ToArray finishes the directory walk
        // before any file loads. Example: for /a/b/c/belrodor.json the order is /belrodor.json,
        // /a/belrodor.json, then /a/b/belrodor.json, each only if present.
        foreach (var parentConfigFilePath in GetParentConfigFiles(configFilePath).Reverse().ToArray())
        {
            // Passed by ref because ignoreParentConfig or parentConfig handling can replace result
            // with a new object.
            LoadWithIgnoreParentHandling(loadingOptions, parentConfigFilePath, ref result, knownChildConfigFiles);
            result.LoadingOptions |= BelroDorConfigurationLoadingOptions.ParentConfigurationLoaded;
        }
        LoadWithIgnoreParentHandling(loadingOptions, configFilePath, ref result, knownChildConfigFiles);
        return result;
    }

    /// <summary>
    /// Loads one file onto config and then applies its stack settings. After use, both settings are
    /// cleared on the resulting object.
    /// </summary>
    private void LoadWithIgnoreParentHandling(BelroDorConfigurationLoadingOptions loadingOptions, string configFilePath, ref BelroDorConfiguration config,
        string[] knownChildConfigFiles)
    {
        LoadSingle(configFilePath, config);
        if (config.ToolSettings.IgnoreParentConfig)
        {
            // Discards every layer loaded so far, ancestors included, and rebuilds from the
            // per-user base with only this file on top. The file is loaded a second time because
            // its first load went into the discarded object.
            config = LoadUserSpecificBase(loadingOptions);
            LoadSingle(configFilePath, config);
            // Cleared so the flag is not acted on again when the next file is loaded onto this
            // object.
            config.ToolSettings.IgnoreParentConfig = false;
            return;
        }

        var parentConfigFile = config.ToolSettings.ParentConfig;
        if (parentConfigFile != null)
        {
            var compoundChildConfigFiles = knownChildConfigFiles
                .Concat(new[] { configFilePath }).ToArray();
            // Example: A names B as its parent and B names A. Loading A checks B against an empty
            // chain, then loads B with the chain [A]. B's parent A is in that chain, so this
            // throws and lists A and B. The comparison ignores case. The parent path was already
            // made full during LoadSingle, against this file's folder.
            if (knownChildConfigFiles.Contains(parentConfigFile, StringComparer.InvariantCultureIgnoreCase))
            {
                throw new BelroDorConfigurationException(
                    ConfigErrorCode.CircularConfigFileReference,
                    $"Unable to load configuration file '{configFilePath}'. "
                    + $"Circular reference: the specified parent configuration '{parentConfigFile}' has been loaded already. "
                    + $"Review and fix the 'toolSettings/parentConfig' settings of the configuration files: {string.Join("", compoundChildConfigFiles.Select(f => Environment.NewLine + "  " + f))}");
            }

            // Replaces everything accumulated so far, ancestor folder files included, with the
            // parent's own full stack: the per-user base, the parent's ancestors and the parent
            // itself. The parent's own stack settings are handled recursively.
            config = LoadInternal(parentConfigFile, loadingOptions | BelroDorConfigurationLoadingOptions.ParentConfigurationLoaded, compoundChildConfigFiles);

            // This file goes on top again, since its first load went into the replaced object.
            LoadSingle(configFilePath, config);

            // Cleared so the parent is not followed again when later files are loaded onto this
            // object.
            config.ToolSettings.ParentConfig = null;
        }
    }

    /// <summary>
    /// Walks upward starting one folder above the file and yields each belrodor.json that exists,
    /// nearest first. The file's own folder is skipped because the requested file is loaded
    /// separately. The walk stops when GetParentDirectory returns null. Nothing runs until the
    /// result is enumerated.
    /// </summary>
    private IEnumerable<string> GetParentConfigFiles(string configFilePath)
    {
        var dir = Path.GetDirectoryName(configFilePath);
        // A bare name such as belrodor.json has an empty directory name, so "." stands for the
        // current folder and the walk still starts.
        if (dir == string.Empty)
            dir = ".";
        if (dir != null)
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            string parentDir = FileSystemActions.GetParentDirectory(dir);
            while (parentDir != null)
            {
                var parentDirConfigFile = Path.Combine(parentDir, DefaultConfigFileName);
                if (FileSystemActions.FileExists(parentDirConfigFile))
                {
                    yield return parentDirConfigFile;
                }
                parentDir = FileSystemActions.GetParentDirectory(parentDir);
            }
        }
    }

    /// <summary>
    /// Runs two passes over the same text. A strict pass into a throwaway configuration only
    /// captures an error message. The lenient pass into config then decides success, so an unknown
    /// setting becomes a warning rather than a failure. Exceptions from the lenient pass or from
    /// building the warning are wrapped as CannotLoadFromJson. Read errors keep their own codes
    /// because reading happens outside the try.
    /// </summary>
    public virtual void LoadSingle(string configFilePath, BelroDorConfiguration config)
    {
        string configFileContent = ReadConfigFileContent(configFilePath, config);
        string? strictValidationWarningMessage = GetStrictValidationWarningMessage(configFileContent);
        try
        {
            LoadFromJsonString(configFileContent, config, false, ensureFullPaths: true);
            if (strictValidationWarningMessage != null)
            {
                config.Warnings.Add(new ConfigurationWarning(
                        ConfigurationWarningCode.StrictConfigFileValidationFailed,
                        $"Strict config file validation failed. This might be caused by an unknown setting in the file. Use --verbose option for more details. Please contact support if you cannot resolve it. Error message: {strictValidationWarningMessage}", configFilePath,
                        _configDeserializer.GetFormattedJson(configFileContent, maskSensitiveData: true)));
            }
        }
        catch (Exception ex)
        {
            throw new BelroDorConfigurationException(ConfigErrorCode.CannotLoadFromJson, $"Unable to load config file '{configFilePath}'.", ex);
        }
    }

    /// <summary>
    /// Returns null when strict deserialization succeeds, otherwise the exception message. The
    /// result object is dropped and paths are not expanded, so this pass leaves the real
    /// configuration untouched.
    /// </summary>
    private string? GetStrictValidationWarningMessage(string jsonString)
    {
        try
        {
            LoadFromJsonString(jsonString, new BelroDorConfiguration(), true, false);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Besides returning the text, this adds the file to SourceFiles and sets
    /// ConfigurationBaseFolder to the file's folder. That must happen before deserialization,
    /// because EnsureConfigurationPaths resolves this file's paths against that folder. A bare file
    /// name gives an empty folder, which leaves paths resolved against the current directory.
    /// </summary>
    protected virtual string ReadConfigFileContent(string configFilePath, BelroDorConfiguration config)
    {
        if (!FileSystemActions.FileExists(configFilePath))
            throw new BelroDorConfigurationException(ConfigErrorCode.ConfigFileDoesNotExist,
                $"The specified config file '{configFilePath}' does not exist. To create a new config file, use the 'init' command (e.g. 'dotnet belrodor init' or 'BelroDor4AzureDevOps.exe init') or check the documentation at https://docs.example/belrodor-setup.");

        var configFolder = Path.GetDirectoryName(configFilePath);
        // ReSharper disable once AssignNullToNotNullAttribute
        if (configFolder == null)
            throw new BelroDorConfigurationException(ConfigErrorCode.ConfigFileDoesNotHaveFolder,
                $"The specified config file '{configFilePath}' does not contain a folder.");

        config.SourceFiles.Add(configFilePath);
        config.ConfigurationBaseFolder = configFolder;
        return FileSystemActions.FileReadAllText(configFilePath);
    }

    // ReSharper disable once MethodOverloadWithOptionalParameter
    public void LoadFromJsonString(string jsonString, BelroDorConfiguration config, bool strictValidation, bool ensureFullPaths = true)
    {
        // Deserializes onto the existing object. With ensureFullPaths off, as in the strict check,
        // path settings keep the text from the file.
        _configDeserializer.DeserializeTo(jsonString, config, strictValidation);

        if (ensureFullPaths)
        {
            EnsureConfigurationPaths(config);
        }
    }

    internal static bool IsNetworkPath(string path)
    {
        return Regex.IsMatch(path, @"^[a-zA-Z]{2,}:\/\/");
    }

    /// <summary>
    /// Rewrites each known path setting to a full path against ConfigurationBaseFolder. This runs
    /// after every layer, so inherited values are seen again. Path.Combine returns an already
    /// rooted second argument unchanged, so those values stay as they were. URL-like plugin package
    /// sources are left alone, and test result sources only receive a default base folder.
    /// </summary>
    protected void EnsureConfigurationPaths(BelroDorConfiguration config)
    {
        if (config.Local != null)
        {
            config.Local.ProjectFilePath = EnsureFullPath(
                config,
                c => c.Local.ProjectFilePath);
        }

        if (config.Local != null)
        {
            config.Local.Folder = EnsureFullPath(
                config,
                c => c.Local.Folder, true);
        }

        if (config.ToolSettings != null)
        {
            config.ToolSettings.LicensePath = EnsureFullPath(
                config,
                c => c.ToolSettings.LicensePath);
        }

        if (config.ToolSettings != null)
        {
            config.ToolSettings.LogFile = EnsureFullPath(
                config,
                c => c.ToolSettings.LogFile);
        }

        if (config.ToolSettings != null)
        {
            config.ToolSettings.ParentConfig = EnsureFullPath(
                config,
                c => c.ToolSettings.ParentConfig);
        }

        if (config.ToolSettings != null)
        {
            config.ToolSettings.PluginCacheFolder = EnsureFullPath(
                config,
                c => c.ToolSettings.PluginCacheFolder, true);
        }

        if (config.ToolSettings?.Plugins != null)
        {
            foreach (var pluginConfig in config.ToolSettings.Plugins)
            {
                if (!string.IsNullOrEmpty(pluginConfig.PackageSource) && !IsNetworkPath(pluginConfig.PackageSource))
                {
                    pluginConfig.PackageSource = EnsureFullPath(config, pluginConfig.PackageSource);
                }

                if (!string.IsNullOrEmpty(pluginConfig.AssemblyPath))
                {
                    pluginConfig.AssemblyPath = EnsureFullPath(config, pluginConfig.AssemblyPath);
                }
            }
        }

        if (config.PublishTestResults.TestResult.Sources != null)
        {
            foreach (var source in config.PublishTestResults.TestResult.Sources)
            {
                // Fills only a base folder that is still unset: the configuration's BaseFolder if
                // present, otherwise the folder of the file being loaded. A source that already
                // has one keeps it through later layers.
                source.BaseFolder ??= config.BaseFolder ?? config.ConfigurationBaseFolder;
            }
        }

        if (config.Synchronization.Attachments != null)
        {
            config.Synchronization.Attachments.BaseFolder = EnsureFullPath(
                config,
                c => c.Synchronization.Attachments.BaseFolder);
        }

        if (config.ReLink != null)
        {
            config.ReLink.WorkItemClonesFile = EnsureFullPath(
                config,
                c => c.ReLink.WorkItemClonesFile);
        }
    }

    private string? ExpandEnvironmentVariables(string? value)
    {
        if (value == null)
        {
            return null;
        }

        return Environment.ExpandEnvironmentVariables(value);
    }

    /// <summary>
    /// Turns the other platform's separator into the current one: on Windows a/b becomes a\b, and
    /// on Unix-like systems a\b becomes a/b.
    /// </summary>
    internal static string? NormalizeDirectorySeparators(string? path)
    {
        if (path == null)
        {
            return null;
        }

        var separator = Path.DirectorySeparatorChar;
        return separator switch
            {
                '\\' => path.Replace('/', separator),
                '/' => path.Replace('\\', separator),
                _ => path
            };
    }

    /// <summary>
    /// Expands environment variables, normalizes separators, then resolves the path against
    /// ConfigurationBaseFolder. Example: base /repo/cfg with ../logs/run.log gives
    /// /repo/logs/run.log. With no base folder, the expanded, normalized text is returned
    /// unresolved.
    /// </summary>
    private string EnsureFullPath(BelroDorConfiguration config, string filePath)
    {
        if (filePath == null)
        {
            return null;
        }

        filePath = ExpandEnvironmentVariables(filePath);
        filePath = NormalizeDirectorySeparators(filePath);

        if (config.ConfigurationBaseFolder == null)
        {
            return filePath;
        }

        return FileSystemActions.GetFullPath(Path.Combine(config.ConfigurationBaseFolder, filePath));
    }

    /// <summary>
    /// Reads the setting's current value through the accessor, which is compiled on each call. The
    /// caller assigns the result back to the same setting.
    /// </summary>
    private string EnsureFullPath(BelroDorConfiguration config, Expression<Func<BelroDorConfiguration, string>> configAccessor, bool isFolder = false)
    {
        var value = configAccessor.Compile().Invoke(config);
        return EnsureFullPath(config, value);
    }

    /// <summary>
    /// A null path means the setting is not configured and passes. A non-null path must exist as a
    /// file, or as a directory when isFolder is set. The label names the setting in the error
    /// message.
    /// </summary>
    internal static void CheckPathExists(IFileSystemActions fileSystemActions, string? fullPath, string label, bool isFolder = false)
    {
        if (fullPath == null)
        {
            return;
        }

        if (!isFolder && !fileSystemActions.FileExists(fullPath))
        {
            throw new BelroDorConfigurationException(ConfigErrorCode.FileDoesNotExist, $"Unable to access file '{fullPath}'. Please make sure you specify a path for an existing file for the '{label}' setting.");
        }

        if (isFolder && !fileSystemActions.DirectoryExists(fullPath))
        {
            throw new BelroDorConfigurationException(ConfigErrorCode.FolderDoesNotExist, $"Unable to access directory '{fullPath}'. Please make sure you specify a path for an existing directory for the '{label}' setting.");
        }
    }

    /// <summary>
    /// Accepts one or more word characters or hyphens only. For example, tc and my-tag pass, while
    /// tc: or an empty string fail.
    /// </summary>
    internal static bool IsValidTagPrefix(string prefix)
    {
        return Regex.IsMatch(prefix, @"^[\w-]+$");
    }

    /// <summary>
    /// Every disk access made by the loader and the configuration checks goes through this, so they
    /// can run against a substitute file system. GetParentDirectory must return null at the top to
    /// end the ancestor walk.
    /// </summary>
    public interface IFileSystemActions
    {
        bool FileExists(string path);
        string? GetParentDirectory(string directoryPath);
        string FileReadAllText(string path);
        bool DirectoryExists(string path);
        string GetFullPath(string path);
    }

    public class RealFileSystemActions : IFileSystemActions
    {
        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public string? GetParentDirectory(string directoryPath)
        {
            // Returns null for a root directory, which ends GetParentConfigFiles.
            return new DirectoryInfo(directoryPath).Parent?.FullName;
        }

        public string FileReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }
    }
}
