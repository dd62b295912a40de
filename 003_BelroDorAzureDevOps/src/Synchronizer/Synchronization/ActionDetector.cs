using BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public class ActionDetector
    {
        private readonly SyncSettings _settings;
        private readonly BelroDorTracer _tracer;
        private readonly IConflictResolver _conflictResolver;

        public ActionDetector(SyncSettings settings, BelroDorTracer tracer, IConflictResolver conflictResolver)
        {
            _settings = settings;
            _tracer = tracer;
            _conflictResolver = conflictResolver;
        }

        /// <summary>
        /// Returns true in every case except an unchanged local scenario without a forced level;
        /// the different paths differ only in what gets logged.
        /// </summary>
        public bool DetectPushAction(TestCaseSourceData localTestCaseSource, ScenarioSyncHash localHash, TestCaseSourceData remoteTestCaseSource, TestCaseHash remoteHash, TestCaseChangeInfo lastBelroDorChangeInfo, ITestCaseSynchronizer testCaseSynchronizer)
        {
            if (lastBelroDorChangeInfo?.LastChangedByBelroDor == true)
            {
                // Local hash equal to the one recorded at the last sync means no local edit since
                // then.
                if (localHash == lastBelroDorChangeInfo.SourceHash)
                {
                    // Metadata or above forces unconditionally; Scenario level forces only when
                    // the remote content differs from local.
                    if (_settings.ForceSynchronizationLevel >= SynchronizationLevel.Metadata ||
                        (_settings.ForceSynchronizationLevel == SynchronizationLevel.Scenario && localHash.TestCaseHash != remoteHash))
                    {
                        // forced update local changes, even though the local scenario looks to be unchanged
                        _tracer.LogDebug($"{GetType().Name}: Forced updating of fields, even though the local scenario looks to be unchanged");
                        return true;
                    }

                    // no change in the scenario definition
                    return false;
                }

                // Local matching the change before the last one means local went back to an
                // earlier synced state; still pushed, but logged as a conflict.
                if (!Equals(remoteHash, TestCaseHash.RemovedLocalItemHash) && lastBelroDorChangeInfo.PreviousChange != null && lastBelroDorChangeInfo.PreviousChange.SourceHash == localHash && lastBelroDorChangeInfo.PreviousChange.LastChangedByBelroDor)
                {
                    // local hash corresponds to the hash at a time when this test was synchronized for the last time
                    // push action normally should not happen, because no real change has happened
                    _tracer.LogDebug($"{GetType().Name}: POTENTIAL CONFLICT: Local repository is at a previous BelroDor change"); // action: conflict
                    return true;
                }

                // push action: overwrite local changes with the source scenario
                return true;
            }

            // Last change was by a user; if the remote still matches the last synced source, the
            // user edit did not touch synced content.
            if (lastBelroDorChangeInfo != null && lastBelroDorChangeInfo.SourceHash.TestCaseHash == remoteHash)
            {
                // changed by user, but the remote hash corresponds to the hash at a time when this test was synchronized for the last time
                _tracer.LogDebug($"{GetType().Name}: changed by user, but remote hash == last synced source hash");
                return true; // push actions: the local scenario is the most up-to-date
            }
            
            // push action will overwrite a user change (conflict)
            _tracer.LogDebug($"{GetType().Name}: POTENTIAL CONFLICT: sync will override a change done by a user");
            return true;
        }

        /// <summary>
        /// Pulls only when the last change was not made by BelroDor; a BelroDor-made last change
        /// means no pull.
        /// </summary>
        public bool DetectPullAction(TestCaseSourceData localTestCaseSource, TestCaseHash localHash, TestCaseSourceData remoteTestCaseSource, TestCaseHash remoteHash, TestCaseChangeInfo lastBelroDorChangeInfo, ITestCaseSynchronizer testCaseSynchronizer)
        {
            //if remote test case data has never been changed by the sync tool => pull
            if (lastBelroDorChangeInfo == null || !lastBelroDorChangeInfo.LastChangedByBelroDor)
            {
                if (lastBelroDorChangeInfo == null)
                {
                    _tracer.LogDebug($"{GetType().Name}: test case #{testCaseSynchronizer.Id} was never synchronized => pullpull");
                    return true;
                }

                // The remote content is unchanged since the last sync, so the user edit touched
                // other fields only.
                if (lastBelroDorChangeInfo.SourceHash.TestCaseHash == remoteHash)
                {
                    _tracer.LogDebug($"{GetType().Name}: test case #{testCaseSynchronizer.Id} has been changed, but changes were not related to the source scenario => do not pull (skip)");
                    return false;
                }

                // Local still matches the last sync, so only the remote changed.
                if (lastBelroDorChangeInfo.SourceHash.TestCaseHash == localHash)
                {
                    _tracer.LogDebug($"{GetType().Name}: test case #{testCaseSynchronizer.Id} has been updated in Azure DevOps => pull");
                    return true; //pull action: update scenario with the most recent version from TFS 
                }

                // both scenario in the features file and test case in TFS changed
                // but the changes have been identical
                if (remoteHash == localHash)
                {
                    _tracer.LogDebug($"{GetType().Name}: test case #{testCaseSynchronizer.Id} has been updated both in Azure DevOps and in the feature file to the same value => do not pull (skip)");
                    return false;
                }

                // both scenario in the features file and test case in TFS changed
                _tracer.LogDebug($"{GetType().Name}: test case #{testCaseSynchronizer.Id} has been updated both in Azure DevOps and in the feature file => conflict");

                // Local keeps the scenario (no pull), Remote pulls, Skip and Quit unwind through
                // exceptions the caller must handle.
                var resolutionResult = _conflictResolver.ResolveConflict(
                    $"Conflict: test case #{testCaseSynchronizer.Id} has been updated both in Azure DevOps and in the feature file",
                    localTestCaseSource, remoteTestCaseSource, localHash, remoteHash);
                switch (resolutionResult)
                {
                    case ConflictResolutionResult.Local:
                        return false;
                    case ConflictResolutionResult.Remote:
                        return true;
                    case ConflictResolutionResult.Skip:
                        throw new SkipFromConflictException();
                    case ConflictResolutionResult.Quit:
                        throw new QuitFromConflictException();
                    default:
                        // default fallback: skip conflicting scenario
                        return false;
                }
            }

            return false; //no action
        }
    }
}
