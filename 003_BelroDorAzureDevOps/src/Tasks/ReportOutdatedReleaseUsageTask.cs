/*
 * Warns about an old build by comparing the product release date with today. At 500 days or more
 * it traces a hint. From 365 to 499 days it traces information. Either way it records the age
 * under the same tag to event tracking and telemetry. With no release date, or a release under 365
 * days old, it does nothing. The result is always Completed.
 */
using System;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Configuration;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(0)]
    public class ReportOutdatedReleaseUsageTask : BelroDorTaskBase
    {
        private readonly BelroDorConfiguration _configuration;

        public ReportOutdatedReleaseUsageTask(BelroDorConfiguration configuration)
        {
            _configuration = configuration;
        }
        
        public override TaskResult Perform(SynchronizationContext context)
        {
            if (AppEnvironment.ProductReleaseDate != null)
            {
                var releaseDate = AppEnvironment.ProductReleaseDate.Value;

                // The cast truncates, so an age of 499.9 days becomes 499 and takes the "info"
                // branch.
                var ageInDays = (int) (DateTime.Today - releaseDate).TotalDays;
                // The higher threshold must be tested first. Otherwise every age of 500 days or
                // more would match the 365 branch.
                if (ageInDays >= 500)
                {
                    // The tag passed to tracking, "hint" or "info", matches the trace level used
                    // for the message.
                    EventTracker.TrackOutdatedReleaseUsage(ageInDays, "hint");
                    TelemetryServiceEvents.TrackOutdatedReleaseUsage(TelemetryService.Instance, ageInDays, "hint");
                    context.Tracer.TraceHint($"The BelroDor version you use has been released {ageInDays} days ago. Please check https://links.example/belrodor-changelog for a newer release.{Environment.NewLine}");
                }
                else
                if (ageInDays >= 365)
                {
                    EventTracker.TrackOutdatedReleaseUsage(ageInDays, "info");
                    TelemetryServiceEvents.TrackOutdatedReleaseUsage(TelemetryService.Instance, ageInDays, "info");
                    context.Tracer.TraceInformation($"The BelroDor version you use has been released {ageInDays} days ago. Please check https://links.example/belrodor-changelog for a newer release.{Environment.NewLine}");
                }

            }

            return TaskResult.Completed;
        }
    }
}
