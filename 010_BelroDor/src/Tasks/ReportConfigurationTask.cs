/*
 * Reports at start-up where the configuration came from and which customizations are enabled. It
 * also warns if the configuration is older than the supported compatibility version, and passes on
 * any warnings gathered while loading it. A local flag records whether a source-file block or a
 * warning block was written, and the closing done message appears only then.
 */
using System;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Integration;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks
{
    [BelroDorTask(TaskExecutionOrder.Initialization)]
    public class ReportConfigurationTask : BelroDorTaskBase
    {
        private readonly BelroDorConfiguration _configuration;

        public ReportConfigurationTask(BelroDorConfiguration configuration)
        {
            _configuration = configuration;
        }

        public override TaskResult Perform(CommandContext context)
        {
            bool reported = false;

            if (_configuration.SourceFiles.Any())
            {
                context.Tracer.TraceTaskStartMessage(this, "Configuration loaded from:");
                // Source files are printed in the reverse of their stored order.
                foreach (string sourceFile in _configuration.SourceFiles.AsEnumerable().Reverse())
                {
                    context.Tracer.TraceTaskMessage(this, sourceFile);
                }

                var enabledCustomizations = _configuration.Customizations.AllEnabledCustomizations.ToArray();
                if (enabledCustomizations.Any())
                {
                    context.Tracer.TraceTaskStartMessage(this, "Customizations enabled: " +
                                                               string.Join(", ", enabledCustomizations.Select(customization => customization.GetCustomizationName())));
                }

                reported = true;
            }

            // A missing compatibility version counts as outdated, as does one whose comparison
            // with the minimum inclusive product version is negative. This warning does not set
            // reported, so on its own it is not followed by a done message.
            if (context.Settings.Configuration.CompatibilityVersion == null || context.Settings.Configuration.CompatibilityVersion.CompareVersions(AppEnvironment.ProductCompatibilityVersion.MinInclusive) < 0)
            {
                TraceWarningItem compatibilityIssueWarning =
                    new TraceWarningItem(WarningCode.EarlierConfigurationVersion,
                        "The configuration file is not up-to-date with the current version of BelroDor. " +
                        "Please run 'belrodor upgrade' to upgrade the configuration file to the latest version.")
                    {
                        ApplyExtraEmphasis = true
                    };

                context.Tracer.TraceWarning(compatibilityIssueWarning);
            }

            if (_configuration.Warnings.Any())
            {
                foreach (ConfigurationWarning configurationWarning in _configuration.Warnings)
                {
                    // When present, the file path is appended in parentheses, e.g. message "X"
                    // with path "a.json" becomes "X (a.json)"; without a path the message is left
                    // unchanged.
                    string filePath = string.IsNullOrEmpty(configurationWarning.FilePath) ? "" : $" ({configurationWarning.FilePath})";
                    // Warnings that carry no specified code are reported with WarningCode.Unknown.
                    var warning = new TraceWarningItem(configurationWarning.HasSpecifiedWarningCode ? configurationWarning.WarningCode : WarningCode.Unknown, configurationWarning.Message + filePath);
                    if (!string.IsNullOrWhiteSpace(configurationWarning.FormattedJsonString))
                    {
                        // The formatted JSON goes into the additional verbose message rather than
                        // the main warning text.
                        warning.AdditionalVerboseMessage = "Loaded configuration file: " + Environment.NewLine + configurationWarning.FormattedJsonString;
                    }

                    context.Tracer.TraceWarning(warning);
                }
                
                reported = true;
            }

            if (reported)
            {
                context.Tracer.TraceTaskDoneMessage(this);
            }

            return TaskResult.Completed;
        }
    }
}
