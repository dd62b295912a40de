/*
 * Binds the loaded configuration into the settings, hands the command tracer to telemetry and
 * validates the plugin configuration against the file system. When the configuration is a null
 * configuration, the task only applies the disable-stats setting and is skipped.
 */
using BelroDor.Configuration;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;
using System;

namespace BelroDor.Tasks
{
    [BelroDorTask(0)]
    public class InitializeConfigurationTask : BelroDorTaskBase
    {
        protected readonly BelroDorSettings _settings;
        protected readonly BelroDorConfiguration _configuration;

        public InitializeConfigurationTask(BelroDorSettings settings, BelroDorConfiguration configuration)
        {
            _settings = settings;
            _configuration = configuration;
        }

        public override TaskResult Perform(CommandContext context)
        {
            if (_configuration.NullConfiguration)
            {
                if (_settings.DisableStats)
                    TelemetryService.Instance.DisableStats();

                return TaskResult.Skipped;
            }

            try
            {
                // Assigned before the plugin check, so it stays set even if that check fails.
                _settings.Configuration = _configuration;

                TelemetryService.Instance.SetTracer(context.Tracer);

                _configuration.CheckPluginConfiguration(new BelroDorFileSystemActions(context.FileSystem));
            }
            catch (Exception ex) when (ex.IsNormalError())
            {
                // The start message is traced only on failure, so the error appears under a
                // heading.
                context.Tracer.TraceTaskStartMessage(this, "Verifying plugin configuration...");
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);
                return TaskResult.ConfigurationError;
            }

            return TaskResult.Completed;
        }
    }
}
