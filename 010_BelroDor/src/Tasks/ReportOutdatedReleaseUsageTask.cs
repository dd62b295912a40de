/*
 * At start-up, warns when the process runs on .NET 6 or 7, then checks how old the running release
 * is against its release date. Preview releases fail the run from 180 days old and get a warning
 * from 90. Other releases get a hint from 500 days and an information message from 365. Every
 * age-based message is also recorded through telemetry, with a category string naming its kind.
 */
using System;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks
{
    [BelroDorTask(TaskExecutionOrder.Initialization)]
    public class ReportOutdatedReleaseUsageTask : BelroDorTaskBase
    {
        /// <summary>
        /// Both checks look only at the runtime's major version number, so any 6.x or 7.x runtime
        /// matches.
        /// </summary>
        private bool IsNet6() => Environment.Version.Major == 6;

        private bool IsNet7() => Environment.Version.Major == 7;

        public override TaskResult Perform(CommandContext context)
        {
            if (IsNet6())
            {
                context.Tracer.TraceWarning(WarningCode.BelroDorRuntimeEdge, @"BelroDor is running through .NET 6. The .NET 6 framework is out of support and will not receive security updates in the future (see https://aka.ms/dotnet-core-support). BelroDor versions from v6 will not run with .NET 6. Please use BelroDor with .NET 8 or any of the other supported platforms (see https://links.example/belrodor-compatibility).");
            }

            if (IsNet7())
            {
                context.Tracer.TraceWarning(WarningCode.BelroDorRuntimeEdge, @"BelroDor is running through .NET 7. The .NET 7 framework is out of support and will not receive security updates in the future (see https://aka.ms/dotnet-core-support). BelroDor versions from v6 will not run with .NET 7. Please use BelroDor with .NET 8 or any of the other supported platforms (see https://links.example/belrodor-compatibility).");
            }

            // With no release date known, no age check is made and the task completes.
            if (AppEnvironment.ProductReleaseDate != null)
            {
                DateTime releaseDate = AppEnvironment.ProductReleaseDate.Value;
                // The cast truncates toward zero, so a release 180.9 days before today counts as
                // 180 days old.
                int daysSinceRelease = (int)(DateTime.Today - releaseDate).TotalDays;

                // This check must come before the 90-day one: a 200-day-old preview matches both
                // and must fail rather than only warn.
                if (AppEnvironment.IsPreviewRelease && daysSinceRelease >= 180)
                {
                    TelemetryServiceEvents.TrackOutdatedReleaseUsage(TelemetryService.Instance, daysSinceRelease, "preview");
                    context.Tracer.TraceTaskDoneWithError(this, ErrorCode.VersionOutdated, $"You are using a preview version of BelroDor that was released {daysSinceRelease} days ago. Preview versions can be used for 180 days. Please check https://links.example/belrodor-changelog for a newer release or contact support.");
                    return TaskResult.FailedAndQuit;
                }

                if (AppEnvironment.IsPreviewRelease && daysSinceRelease >= 90)
                {
                    TelemetryServiceEvents.TrackOutdatedReleaseUsage(TelemetryService.Instance, daysSinceRelease, "preview");
                    context.Tracer.TraceWarning(WarningCode.OutdatedPreviewUsage, $"You are using a preview version of BelroDor that was released {daysSinceRelease} days ago. Please check https://links.example/belrodor-changelog for a newer release or contact support.");
                    return TaskResult.Completed;
                }

                // Checked before the 365-day rule, so a 600-day-old release gets only the hint and
                // returns without the information message.
                if (daysSinceRelease >= 500)
                {
                    TelemetryServiceEvents.TrackOutdatedReleaseUsage(TelemetryService.Instance, daysSinceRelease, "hint");
                    context.Tracer.TraceHint($"The BelroDor version you are using was released {daysSinceRelease} days ago. Please check https://links.example/belrodor-changelog for a newer release.{Environment.NewLine}");

                    return TaskResult.Completed;
                }

                // Reached only for releases 365 to 499 days old; for example, 400 days gives an
                // information message and the telemetry category "info".
                if (daysSinceRelease >= 365)
                {
                    TelemetryServiceEvents.TrackOutdatedReleaseUsage(TelemetryService.Instance, daysSinceRelease, "info");
                    context.Tracer.TraceInformation($"The BelroDor version you are using was released {daysSinceRelease} days ago. Please check https://links.example/belrodor-changelog for a newer release.{Environment.NewLine}");
                }
            }

            return TaskResult.Completed;
        }
    }
}
