/*
 * Creates tasks that synchronize a local test case or requirement from a sync context. The
 * requirement task receives a callback for queueing follow-up tasks to run after synchronization.
 */
using BelroDor.Analyzing;
using BelroDor.Tasks.Infrastructure;
using System;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public interface ILocalTestCaseTaskFactory
    {
        string ProcessMethodLabel { get; }
        IBelroDorTask CreateLocalTestCaseSynchronizationTask(Synchronization.TestCaseSyncContext testCaseSyncContext);
        IBelroDorTask CreateLocalRequirementSynchronizationTask(Synchronization.TestCaseSyncContext testCaseSyncContext, Action<IBelroDorTask> queuePostSyncTask);
    }
}
