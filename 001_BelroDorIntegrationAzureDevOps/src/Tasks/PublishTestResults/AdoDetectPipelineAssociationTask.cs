/*
 * Works out which Azure DevOps build and release a published test run should be linked to. It
 * reads explicit test run settings first and falls back to pipeline environment variables. Perform
 * builds a build reference and a release reference, and stores each one on the Azure DevOps
 * publish context only when that reference reports itself enabled, after checking it. The Get
 * methods call one another: flavor and platform are read from the environment only when a build ID
 * resolves, and a build ID taken from BUILD_BUILDID is dropped whenever a release ID is present.
 * Every environment read goes through one helper, so a single tool setting switches all of them
 * off.
 */
using System;
using BelroDor.Configuration;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(ProcessingPhaseOrder.PostProcess)]
    public class AdoDetectPipelineAssociationTask : BelroDorTaskBase
    {
        /// <summary>
        /// Settings read by every Get method; the pipeline association and environment switches are
        /// looked up again on each call rather than cached.
        /// </summary>
        private BelroDorSettings _settings;

        public override TaskResult Perform(CommandContext context)
        {
            // The start message is written through Perform only on the paths that call it, which
            // are a detected reference or a caught error.
            using var delayedMessageEvent = context.Tracer.AsBelroDorTracer().AddDelayedTraceEvent(t => t.TraceTaskStartMessage(this, $"Detecting Pipeline Association..."));

            try
            {
                var publishTestResultContext = context.PublishTestResultContext.AsAdoContext();

                var buildPipelineReferenceConfiguration = GetBuildPipelineReference(context);
                // IsEnabled decides whether anything was found, and CheckConfiguration runs only
                // after that, so this method never validates or stores a reference that is not
                // enabled.
                if (buildPipelineReferenceConfiguration.IsEnabled())
                {
                    delayedMessageEvent.Perform(context.Tracer);
                    buildPipelineReferenceConfiguration.CheckConfiguration();
                    publishTestResultContext.BuildPipelineReference = buildPipelineReferenceConfiguration;
                    context.Tracer.TraceTaskDoneMessage(this, $"Build Pipeline detected: {buildPipelineReferenceConfiguration}", TraceHighlight.Normal);
                }

                // The release reference is handled separately from the build reference, so one run
                // can store both, for example when the user sets buildNumber while
                // RELEASE_RELEASEID is present.
                var releasePipelineReferenceConfiguration = GetReleasePipelineReference();
                if (releasePipelineReferenceConfiguration.IsEnabled())
                {
                    delayedMessageEvent.Perform(context.Tracer);
                    releasePipelineReferenceConfiguration.CheckConfiguration();
                    publishTestResultContext.ReleasePipelineReference = releasePipelineReferenceConfiguration;
                    context.Tracer.TraceTaskDoneMessage(this, $"Release Pipeline detected: {releasePipelineReferenceConfiguration}", TraceHighlight.Normal);
                }

                return TaskResult.Success;
            }
            catch (BelroDorException e)
            {
                // Errors from CheckConfiguration, and the exception GetBuildId throws for a
                // non-numeric user buildId, land here; the delayed start message is emitted first
                // so that the failure trace has context.
                delayedMessageEvent.Perform(context.Tracer);
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", e);
                return TaskResult.Failed;
            }
        }

        /// <summary>
        /// Returns a trimmed, non-blank environment value, or null when the variable is unset or
        /// blank or when DisableProcessingPipelineEnvironmentVariables is on.
        /// </summary>
        private string GetStringEnvironmentVariable(string name)
        {
            if (_settings.Configuration.ToolSettings.DisableProcessingPipelineEnvironmentVariables)
            {
                return null;
            }

            var buildIdText = Environment.GetEnvironmentVariable(name);
            return !string.IsNullOrWhiteSpace(buildIdText) ? buildIdText.Trim() : null;
        }

        /// <summary>
        /// Null when the string helper gives null or the text does not parse; for example '3' gives
        /// 3 and '3a' gives null.
        /// </summary>
        private int? GetIntEnvironmentVariable(string name)
        {
            var s = GetStringEnvironmentVariable(name);
            return s != null && int.TryParse(s, out var value) ? value : (int?)null;
        }

        /// <summary>
        /// Resolution order: null when pipeline association is disabled; otherwise the user's
        /// buildId test run setting, else BUILD_BUILDID. showWarning lets the flavor and platform
        /// lookups repeat this check without repeating the warning.
        /// </summary>
        public int? GetBuildId(CommandContext context, bool showWarning = true)
        {
            if (_settings.Configuration.PublishTestResults.DisablePipelineAssociation)
            {
                return null;
            }

            string buildIdText = null;
            // A key that is present with a null value leaves buildIdText null, so the environment
            // variable is still consulted.
            if (_settings.Configuration.PublishTestResults.TestRunSettings.TryGetValue("buildId", out var testRunSetting))
            {
                buildIdText = testRunSetting?.ToString(); // specified by the user
            }

            if (buildIdText == null)
            {
                var buildIdEnvironmentVariableText = GetStringEnvironmentVariable("BUILD_BUILDID");
                if (buildIdEnvironmentVariableText == null)
                {
                    return null;
                }

                // In a release, the "BUILD_BUILDID" environment variable contains the build ID in the release artifact, not the build ID of the release pipeline
                if (GetReleaseId() != null)
                {
                    return null;
                }

                // A non-numeric BUILD_BUILDID only warns and returns null, while a non-numeric
                // user value throws further down: BUILD_BUILDID='abc' gives a warning and null,
                // and buildId=abc gives AdoConfigurationError.
                if (!int.TryParse(buildIdEnvironmentVariableText, out _))
                {
                    if (showWarning)
                    {
                        context.Tracer.TraceWarning(WarningCode.PubTr_PipelineDetectionFailed, $"The content of the BUILD_BUILDID environment variable ('{buildIdEnvironmentVariableText}') is not an Azure DevOps build ID. To associate the created Test Run with a build, try specifying the '--testRunSetting buildId=<value>' or the '--testRunSetting buildNumber=<value>' parameter explicitly. See https://docs.example/build-association for details. To hide this warning, use '--disablePipelineAssociation'.");
                    }
                    return null;
                }
                buildIdText = buildIdEnvironmentVariableText;
            }

            // At this point the value comes from the user or is an already numeric environment
            // value; a blank user setting such as buildId=' ' returns null instead of throwing.
            if (string.IsNullOrWhiteSpace(buildIdText))
            {
                return null;
            }

            if (!int.TryParse(buildIdText, out int buildId))
            {
                throw new BelroDorException(ErrorCode.AdoConfigurationError, $"Invalid build ID '{buildIdText}'. Build ID must be a number. Consider specifying '--testRunSetting buildNumber=<value>' instead.");
            }
            return buildId;
        }

        /// <summary>
        /// Only the user's buildNumber test run setting is consulted, with no environment fallback.
        /// Concatenating with an empty string turns a null setting value into an empty string,
        /// which the blank check then maps to null.
        /// </summary>
        public string GetBuildNumber()
        {
            string buildNumber = null;
            if (_settings.Configuration.PublishTestResults.TestRunSettings.TryGetValue("buildNumber", out var testRunSetting))
            {
                buildNumber = testRunSetting + ""; // specified by the user
            }

            if (string.IsNullOrWhiteSpace(buildNumber))
            {
                return null;
            }
            return buildNumber.Trim();
        }

        /// <summary>
        /// The user's buildFlavor setting wins. Otherwise BUILDCONFIGURATION is read only when a
        /// build ID resolves, so no flavor is reported without a build association. The result is
        /// trimmed, and a blank value becomes null.
        /// </summary>
        public string GetBuildFlavor(CommandContext context)
        {
            string buildFlavor = null;
            if (_settings.Configuration.PublishTestResults.TestRunSettings.TryGetValue("buildFlavor", out var testRunSetting) )
            {
                buildFlavor = testRunSetting?.ToString(); // specified by the user
            }

            if (buildFlavor == null)
            {
                if (GetBuildId(context, showWarning: false) == null)
                {
                    return null;
                }
                buildFlavor = GetStringEnvironmentVariable("BUILDCONFIGURATION");
            }

            if (string.IsNullOrWhiteSpace(buildFlavor))
            {
                return null;
            }
            return buildFlavor.Trim();
        }

        /// <summary>
        /// Follows the same rules as GetBuildFlavor, using the buildPlatform setting and
        /// BUILDPLATFORM.
        /// </summary>
        public string GetBuildPlatform(CommandContext context)
        {
            string buildPlatform = null;
            if (_settings.Configuration.PublishTestResults.TestRunSettings.TryGetValue("buildPlatform", out var testRunSetting))
            {
                buildPlatform = testRunSetting?.ToString(); // specified by the user
            }

            if (buildPlatform == null)
            {
                if (GetBuildId(context, showWarning: false) == null)
                {
                    return null;
                }
                buildPlatform = GetStringEnvironmentVariable("BUILDPLATFORM");
            }

            if (string.IsNullOrWhiteSpace(buildPlatform))
            {
                return null;
            }
            return buildPlatform.Trim();
        }

        /// <summary>
        /// GetBuildId runs here with warnings on, and it runs again silently inside the flavor and
        /// platform lookups.
        /// </summary>
        public BuildPipelineReferenceConfiguration GetBuildPipelineReference(CommandContext context)
        {
            var configuration = new BuildPipelineReferenceConfiguration
            {
                BuildId = GetBuildId(context),
                BuildNumber = GetBuildNumber(),
                BuildFlavor = GetBuildFlavor(context),
                BuildPlatform = GetBuildPlatform(context)
            };
            // When the reference is not enabled, the job, stage, phase and requester values are
            // not read, so the reference is returned with only the four lookups filled.
            if (!configuration.IsEnabled())
            {
                return configuration;
            }

            configuration.JobName = GetStringEnvironmentVariable("SYSTEM_JOBNAME");
            // Attempt numbers go through the int helper, so a non-numeric attempt becomes null
            // instead of failing.
            configuration.JobAttempt = GetIntEnvironmentVariable("SYSTEM_JOBATTEMPT");
            configuration.StageName = GetStringEnvironmentVariable("SYSTEM_STAGENAME");
            configuration.StageAttempt = GetIntEnvironmentVariable("SYSTEM_STAGEATTEMPT");
            configuration.PhaseName = GetStringEnvironmentVariable("SYSTEM_PHASENAME");
            configuration.PhaseAttempt = GetIntEnvironmentVariable("SYSTEM_PHASEATTEMPT");
            configuration.RequestedForId = GetStringEnvironmentVariable("BUILD_REQUESTEDFORID");

            return configuration;
        }

        /// <summary>
        /// Null when association is disabled, or when RELEASE_RELEASEID is missing, blank or not an
        /// int. GetBuildId also calls this method to ignore BUILD_BUILDID inside a release.
        /// </summary>
        public int? GetReleaseId()
        {
            if (_settings.Configuration.PublishTestResults.DisablePipelineAssociation)
            {
                return null;
            }

            var releaseIdText = GetStringEnvironmentVariable("RELEASE_RELEASEID");
            return releaseIdText != null && int.TryParse(releaseIdText, out var value) ? value : (int?)null;
        }

        /// <summary>
        /// Without a release ID this returns an empty reference instead of null, so Perform can
        /// call IsEnabled on it directly.
        /// </summary>
        public ReleasePipelineReferenceConfiguration GetReleasePipelineReference()
        {
            if (GetReleaseId() == null)
            {
                return new ReleasePipelineReferenceConfiguration();
            }
            return new ReleasePipelineReferenceConfiguration
            {
                ReleaseUri = GetStringEnvironmentVariable("RELEASE_RELEASEURI"),
                ReleaseEnvironmentUri = GetStringEnvironmentVariable("RELEASE_ENVIRONMENTURI"),
                RequestedForId = GetStringEnvironmentVariable("RELEASE_REQUESTEDFORID")
            };
        }
    }
}
