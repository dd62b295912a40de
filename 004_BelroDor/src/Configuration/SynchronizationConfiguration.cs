/*
 * Holds the tag and link separator settings with defaults, plus nested sections that are each
 * created empty up front. CheckConfiguration first replaces any nested section left null. It then
 * validates the three separator settings and asks each section to check itself, passing the
 * warnings list to links and the file system to attachments.
 */
#nullable enable

using System.Collections.Generic;

namespace BelroDor.Configuration;

public class SynchronizationConfiguration
{
    public const string DEFAULT_TAG_PREFIX = "tc";
    public const string DEFAULT_TAG_PREFIX_SEPARATOR = ":";
    public const string DEFAULT_LINK_LABEL_SEPARATOR = ";";

    public string TestCaseTagPrefix { get; set; } = DEFAULT_TAG_PREFIX;

    public string[] TagPrefixSeparators =
        new string[] { DEFAULT_TAG_PREFIX_SEPARATOR };

    public string LinkLabelSeparator { get; set; } = DEFAULT_LINK_LABEL_SEPARATOR;

    public PullConfiguration Pull { get; set; } = new();

    public PushConfiguration Push { get; set; } = new();

    public AutomationConfiguration Automation { get; set; } = new();

    public StateConfiguration State { get; set; } = new();

    public PathConfiguration AreaPath { get; set; } = new();

    public PathConfiguration IterationPath { get; set; } = new();

    public List<LinkConfiguration> Links { get; set; } = new();

    public FormatConfiguration Format { get; set; } = new();

    public AttachmentsConfiguration Attachments { get; set; } = new();

    public FieldUpdateConfiguration FieldUpdates { get; set; } = new();
    public bool DisableLocalChanges { get; set; } = false;
    public bool EnableUpdatingExistingTestCases { get; set; } = true;

    /// <summary>
    /// Checks if the empty containers are still null and replaces them with new empty instances. To
    /// be used as defensive code before using the members of the containers.
    /// </summary>
    internal void FixEmptyContainers()
    {
        if (Pull == null) Pull = new();
        if (Push == null) Push = new();
        if (Automation == null) Automation = new();
        if (State == null) State = new();
        if (AreaPath == null) AreaPath = new();
        if (IterationPath == null) IterationPath = new();
        if (Links == null) Links = new();
        if (Format == null) Format = new();
        if (Attachments == null) Attachments = new();
        if (FieldUpdates == null) FieldUpdates = new();
        // FieldUpdates repairs its own nested containers too, so one call here covers both levels.
        FieldUpdates.FixEmptyContainers();
    }

    /// <exception cref="BelroDorConfigurationException"></exception>
    /// <param name="fileSystemActions"></param>
    /// <param name="configurationWarnings"></param>
    public void CheckConfiguration(List<ConfigurationWarning> configurationWarnings,
        BelroDorConfigurationLoader.IFileSystemActions fileSystemActions)
    {
        // Repair comes first so the section calls below never dereference null.
        FixEmptyContainers();
        // A whitespace-only value such as " " is rejected like null or empty. Checks stop at the
        // first failure, so later settings are not examined.
        if (string.IsNullOrWhiteSpace(TestCaseTagPrefix))
        {
            throw new BelroDorConfigurationException(ConfigErrorCode.SyncTestCaseTagPrefixMissing,
                "'tagPrefix' cannot be set to null or empty value");
        }

        // At least one separator is required; a null array and an empty array both throw
        // SyncTagPrefixSeparatorsEmpty.
        if (TagPrefixSeparators == null || TagPrefixSeparators.Length == 0)
        {
            throw new BelroDorConfigurationException(ConfigErrorCode.SyncTagPrefixSeparatorsEmpty,
                "'tagPrefixSeparators' cannot be set to null or an empty list");
        }

        if (string.IsNullOrWhiteSpace(LinkLabelSeparator))
        {
            throw new BelroDorConfigurationException(ConfigErrorCode.SyncLinkLabelSeparatorMissing,
                "'linkLabelSeparator' cannot be set to null or empty value.");
        }

        Pull.CheckConfiguration();
        Push.CheckConfiguration();
        Automation.CheckConfiguration();
        State.CheckConfiguration();
        AreaPath.CheckConfiguration();
        IterationPath.CheckConfiguration();
        // Each link checks itself and may add to the shared warnings list.
        Links.ForEach(l => l.CheckConfiguration(configurationWarnings));

        Format.CheckConfiguration();
        // Attachments is the only section here that receives the file system.
        Attachments.CheckConfiguration(fileSystemActions);
        FieldUpdates.CheckConfiguration();
    }
}
