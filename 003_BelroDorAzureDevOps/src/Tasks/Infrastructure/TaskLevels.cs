// ReSharper disable once CheckNamespace

namespace BelroDor.AzureDevOps.Tasks.Infrastructure
{
    /// <summary>
    /// Common levels of synchronization tasks
    /// Tasks are organized into a task tree which is serving as a starting point of the main task (a root of a tree)
    /// </summary>
    public static class TaskLevels
    {
        /// <summary>
        /// Main task
        /// </summary>
        public const int Main = 0;
        /// <summary>
        /// Task to interact with Azure DevOps/Jira server
        /// </summary>
        public const int Server = 1;
        /// <summary>
        /// Task to interact with one team project
        /// </summary>
        public const int Project = 2;
        /// <summary>
        /// Task to interact with an issue (work item type Feature in AZDO/ User story in Jira)
        /// </summary>
        public const int Feature = 3;
        /// <summary>
        /// Task to interact with one scenario (work item type Test case in AZDO/ Test in Jira)
        /// </summary>
        public const int Scenario = 4;
    }
}
