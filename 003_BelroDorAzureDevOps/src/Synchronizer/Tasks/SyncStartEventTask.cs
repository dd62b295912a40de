/*
 * Sends a start event at initialization. The event carries the sync action, whether local changes
 * are disabled, whether the run is inside an Azure DevOps build, and the license. The task always
 * returns Completed.
 */
using System;
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(TaskBlock.Initialize)]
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
                // Only the presence of SYSTEM_TEAMPROJECT counts, so any value, including an empty
                // one, means a build.
                return Environment.GetEnvironmentVariable("SYSTEM_TEAMPROJECT") != null;
            }
            catch (Exception)
            {
                // GetEnvironmentVariable can throw, for example a SecurityException. Any exception
                // counts as "not a build" rather than failing the task.
                return false;
            }
        }
    }
}
