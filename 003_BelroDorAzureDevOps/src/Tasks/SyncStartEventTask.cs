/*
 * Reports the start of a run to the event tracker, with the sync action, whether local changes are
 * disabled, whether it runs inside an Azure DevOps build, and the license.
 */
using System;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;

namespace BelroDor.AzureDevOps.Tasks;

[BelroDorTask(0)]
public class SyncStartEventTask : BelroDorTaskBase
{
    public override string ToString()
    {
        return GetType().Name;
    }

    public override TaskResult Perform(SynchronizationContext context)
    {
        bool isAzureDevOpsBuild = DetectAzureDevOpsBuild();
        EventTracker.TrackCommand(context.SyncAction, context.Settings.DisableLocalChanges, isAzureDevOpsBuild, context.License);

        return TaskResult.Completed;
    }

    private bool DetectAzureDevOpsBuild()
    {
        try
        {
            // Azure Pipelines agents set SYSTEM_TEAMPROJECT. The variable's presence alone marks a
            // build, and any error while reading it counts as no build.
            string projectName = Environment.GetEnvironmentVariable("SYSTEM_TEAMPROJECT");
            return projectName != null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
