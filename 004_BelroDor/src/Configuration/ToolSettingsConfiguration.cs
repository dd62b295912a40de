/*
 * Holds general tool settings, including the plugin list and the two values the loader uses to
 * shape the file stack. Both check methods first replace null lists with empty ones.
 * CheckConfiguration also rejects using both stack settings together and requires the license and
 * parent files to exist, while CheckPluginConfiguration checks only the plugins.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BelroDor.Configuration;

public class ToolSettingsConfiguration
{
    public OutputLevel OutputLevel { get; set; } = OutputLevel.Normal;

    public string? LicensePath { get; set; }

    public string? License { get; set; }

    public bool DisableStats { get; set; }

    /// <summary>
    /// Read by the loader after each file; when true, the layers loaded before this file are
    /// discarded.
    /// </summary>
    public bool IgnoreParentConfig { get; set; }

    /// <summary>
    /// Names an explicit parent file. During loading it is made a full path against the declaring
    /// file's folder and followed recursively.
    /// </summary>
    public string? ParentConfig { get; set; }

    public List<PluginConfiguration> Plugins { get; set; } = [];

    public bool AllowDownloadingThirdPartyPlugins { get; set; }

    public string? PluginCacheFolder { get; set; }

    public bool DisablePluginCache { get; set; }

    public bool EvaluationMode { get; set; }

    public int ForceUpdateLevel { get; set; } = 2;

    public bool ForceProcessingRemovalsOnFilter { get; set; }

    public bool TreatWarningsAsErrors { get; set; }

    public string[]? SuppressWarnings { get; set; }

    public string? LogFile { get; set; }

    public string? LocalTestCaseFilter { get; set; }

    public string? SourceFileFilter { get; set; }

    public List<string> DiagCategories { get; set; } = [];

    public bool ForceUpdate { get; set; }

    public bool DryRun { get; set; }

    public bool ForceExitCode { get; set; }

    public int? UseHashAlgorithm { get; set; }

    public bool SkipVerifyingUpdatedSourceFiles { get; set; }

    public int? ParallelWorkerCount { get; set; }

    public bool DisableParallelSync { get; set; }

    public bool DisableProcessingPipelineEnvironmentVariables { get; set; }

    [Obsolete("Use remote/azureDevOps/testCaseWorkItemName instead")]
    public string? TestCaseWorkItemName { get; set; }

    [Obsolete("Use remote/azureDevOps/testSuiteWorkItemName instead")]
    public string? TestSuiteWorkItemName { get; set; }

    [Obsolete("Use remote/azureDevOps/testsRelationName instead")]
    public string? TestsRelationName { get; set; }

    public bool DisableScenarioOutlineExamplesBlockTagEvaluation { get; set; }

    [Obsolete("Use synchronization/automation/condition instead to clear automation")]
    public bool? DoNotSynchronizeAutomationUnlessEnabled { get; set; }

    public bool DoNotDisableSourceTestRun { get; set; }

    /// <summary>
    /// Checks if the empty containers are still null and replaces them with new empty instances. To
    /// be used as defensive code before using the members of the containers.
    /// </summary>
    private void FixEmptyContainers()
    {
        if (Plugins == null) Plugins = [];
        if (DiagCategories == null) DiagCategories = [];
    }

    /// <exception cref="BelroDorConfigurationException"></exception>
    public void CheckPluginConfiguration(BelroDorConfigurationLoader.IFileSystemActions fileSystemActions)
    {
        // Runs only the plugin checks, without the parent and license checks below.
        FixEmptyContainers();
        Plugins.ForEach(pc => pc.CheckConfiguration(fileSystemActions));
    }

    /// <exception cref="BelroDorConfigurationException"></exception>
    public void CheckConfiguration(BelroDorConfigurationLoader.IFileSystemActions fileSystemActions)
    {
        FixEmptyContainers();
        // The two stack settings conflict: one discards inherited layers, while the other names
        // which file to inherit from.
        if(ParentConfig != null && IgnoreParentConfig)
        {
            throw new BelroDorConfigurationException(
                ConfigErrorCode.ToolBothParentConfigAndIgnoreParentConfigSpecified,
                "Setting 'ignoreParentConfig' cannot be used together with 'parentConfig'.");
        }

        // Null paths are skipped. The loader has already made these full paths, and each must be
        // an existing file, not a folder.
        BelroDorConfigurationLoader.CheckPathExists(fileSystemActions, LicensePath, "toolSettings/licensePath");
        BelroDorConfigurationLoader.CheckPathExists(fileSystemActions, ParentConfig, "toolSettings/parentConfig");

        // Each plugin checks itself against the file system, and the first exception stops the
        // loop.
        Plugins.ForEach(pc => pc.CheckConfiguration(fileSystemActions));
    }
}
