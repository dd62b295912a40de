/*
 * Decides, for one synchronized item, whether a push (local to remote) or a pull (remote to local)
 * should write, by comparing three hashes: the local one, the remote one, and the source hash
 * stored with the last BelroDor change. For a push, DetectPushAction has DetectPushActionInternal
 * bring the hashes to a common version and sort the case into a DetectPushActionResult. It then
 * checks for a configuration-key clash and maps the result to a bool, sending conflict results
 * through ResolvePushConflict. DetectPullAction compares the test-case hashes directly and sends
 * conflicts to ResolvePullConflict. Skip, fail and quit outcomes leave through exceptions rather
 * than return values.
 */
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Tasks.LocalArtifactProcessing;
using BelroDor.Tracing;
using System;
using System.Linq;

namespace BelroDor.Synchronization
{
    /// <summary>
    /// Holds only the injected collaborators, all readonly, so each call depends only on its
    /// arguments, the settings and the answers from the conflict resolver.
    /// </summary>
    public class ActionDetector
    {
        /// <summary>
        /// Order matters: IsUpToDate in DetectPushAction treats every value up to
        /// UpToDateWithNonRelevantRemoteChanges as up to date. Inserting or moving a member before
        /// that point changes which results skip the configuration-key check.
        /// </summary>
        private enum DetectPushActionResult
        {
            UpToDate,
            /// <summary>
            /// Local matches the last pushed source, but the remote test-case hash differs even
            /// though BelroDor made the last change; no push happens.
            /// </summary>
            UpToDateWithDifferentRemoteHash,
            UpToDateWithNonRelevantRemoteChanges,
            UpdateForcedByUser,
            UpdateForcedByUserWithNonRelevantRemoteChanges,
            UpdateForcedByUntrackedLink,
            UpdateForcedByUntrackedLinkWithNonRelevantRemoteChanges,
            /// <summary>
            /// The remote was changed outside BelroDor, or never recorded, yet its test-case hash
            /// already equals the local one.
            /// </summary>
            UpdateToResetHashOfUnchanged,
            UpdateSafeChanges,
            UpdateSafeChangesFlagsChanged,
            UpdateSafeChangesWithNonRelevantRemoteChanges,
            /// <summary>
            /// Local equals the source hash of the change before the last one, and that earlier
            /// change was also made by BelroDor.
            /// </summary>
            UpdateSafeChangesButPotentialConflictAsRemoteAtPrevVersion,
            /// <summary>
            /// The remote changed relevantly while local still equals what BelroDor last pushed.
            /// </summary>
            ConflictingRemoteOnlyChange,
            ConflictingLocalAndRemoteChanges
        }

        /// <summary>
        /// Supplies ForceSynchronizationLevel (0, 1, or 2 and above) and the push, pull and
        /// configuration conflict resolution methods.
        /// </summary>
        readonly BelroDorSettings _settings;
        readonly BelroDorTracer _tracer;
        /// <summary>
        /// Consulted only when a conflict resolution method is Interactive.
        /// </summary>
        readonly IConflictResolver _conflictResolver;
        /// <summary>
        /// Used only to recompute hashes at an older hash version.
        /// </summary>
        readonly ISyncHashCalculator _syncHashCalculator;
        /// <summary>
        /// Passed to LinkEqual so that links can be compared by relation type.
        /// </summary>
        readonly RelationTypes _relationTypes;

        public ActionDetector(BelroDorSettings settings, BelroDorTracer tracer, IConflictResolver conflictResolver, ISyncHashCalculator syncHashCalculator, RelationTypes relationTypes)
        {
            _settings = settings;
            _tracer = tracer;
            _conflictResolver = conflictResolver;
            _syncHashCalculator = syncHashCalculator;
            _relationTypes = relationTypes;
        }

        /// <summary>
        /// Returns true when local holds at least one untracked link that has no equal untracked
        /// link on the remote. Tracked links on either side never count. Example: local untracked A
        /// and B, remote untracked A only, gives true because of B.
        /// </summary>
        private bool HasNewUntrackedLinks(ArtifactSyncData localArtifactSyncData, ArtifactSyncData remoteArtifactSyncData)
        {
            // A null local gives a null sequence, and the ?? false on the next line turns that
            // into false.
            var untrackedLink = localArtifactSyncData?.Links.Where(l => !l.IsTrackedLink);
            // The remote's Links is read only while local untracked links are being tested, so
            // remote must be non-null whenever local has any untracked link.
            return untrackedLink?.Any(l => !remoteArtifactSyncData.Links.Any(rl => !rl.IsTrackedLink && ManagedWorkItemSynchronizer.LinkEqual(l, rl, _relationTypes))) ?? false;
        }

        /// <summary>
        /// Sorts one push case into a DetectPushActionResult. Both hashes may be replaced by
        /// older-version recalculations, but only within this call. DetectPushAction keeps its own
        /// localHash, whose ConfigKey the recalculation preserves anyway.
        /// </summary>
        private DetectPushActionResult DetectPushActionInternal(ArtifactSyncData localArtifactSyncData, ScenarioSyncHash localHash, ArtifactSyncData remoteArtifactSyncData, TestCaseHash remoteHash, ManagedWorkItemChangeInfo lastBelroDorChangeInfo, IArtifactSyncContext artifactSyncContext)
        {
            // Local function, so link comparison runs only on the branches that reach it, after
            // the force checks.
            bool CheckNewUntrackedLink() => HasNewUntrackedLinks(localArtifactSyncData, remoteArtifactSyncData);

            // Null change info gives false, so a never-synchronized item always takes the else
            // branch below.
            bool lastChangedByBelroDor = lastBelroDorChangeInfo?.LastChangedByBelroDor == true;

            // These values are logged before recalculation. If there is no change info, the
            // received line shows empty values.
            _tracer.LogDiag("Hash", $"Local hash:    {localHash.GetDiagHashRepresentation()} (V{localHash.TestCaseHash.HashVersion})");
            _tracer.LogDiag("Hash", $"Remote hash:   {remoteHash.GetDiagHashRepresentation()} (V{remoteHash.HashVersion})");
            _tracer.LogDiag("Hash", $"Received hash: {lastBelroDorChangeInfo?.SourceHash.GetDiagHashRepresentation()} (V{lastBelroDorChangeInfo?.SourceHash.TestCaseHash.HashVersion})");

            // Must come before any comparison. Otherwise a V3 local hash would be compared with a
            // V2 stored hash, never match, and every item would look changed.
            RecalculateHashesForOldHashVersions(localArtifactSyncData, remoteArtifactSyncData, lastBelroDorChangeInfo, artifactSyncContext, ref localHash, ref remoteHash);

            // Inside this branch lastBelroDorChangeInfo is known to be non-null, so it is
            // dereferenced freely.
            if (lastChangedByBelroDor)
            {
                //we sync to a remote which was not changed since our last change
                if (localHash == lastBelroDorChangeInfo.SourceHash)
                {
                    // Level 2 or above always forces. Level 1 forces only when the local test-case
                    // content differs from the remote. Example: level 1 with equal test-case
                    // hashes falls through to the checks below.
                    if (_settings.ForceSynchronizationLevel >= 2 || (_settings.ForceSynchronizationLevel == 1 && localHash.TestCaseHash != remoteHash))
                    {
                        return DetectPushActionResult.UpdateForcedByUser;
                    }

                    // Checked after the force levels but before the equality tests, so a new
                    // untracked link triggers a push even when all hashes match.
                    if (CheckNewUntrackedLink())
                    {
                        return DetectPushActionResult.UpdateForcedByUntrackedLink;
                    }

                    // The remote drifted from local, but BelroDor made the last change and local
                    // is unchanged, so the result is still a no-push state.
                    if (localHash.TestCaseHash != remoteHash)
                    {
                        return DetectPushActionResult.UpToDateWithDifferentRemoteHash;
                    }

                    return DetectPushActionResult.UpToDate;
                }

                // Local equals the source hash of the change before the last one, and that change
                // was also made by BelroDor, so the remote moved on from what local still holds.
                // The push goes ahead, but it is reported as a potential conflict. A
                // removed-local-item remote hash is excluded from this case.
                if (!remoteHash.IsRemovedLocalItemHash &&
                    lastBelroDorChangeInfo.PreviousChange != null &&
                    lastBelroDorChangeInfo.PreviousChange.SourceHash == localHash &&
                    lastBelroDorChangeInfo.PreviousChange.LastChangedByBelroDor)
                {
                    // we are at the version of the last downloaded change when local was not changed
                    return DetectPushActionResult.UpdateSafeChangesButPotentialConflictAsRemoteAtPrevVersion;
                }

                // the test case was not changed, but the local scenario has changed => let's update the test case, if not up-to-date
                if (localHash.TestCaseHash == lastBelroDorChangeInfo.SourceHash.TestCaseHash)
                { // the fields are the same, but the flags changed, only
                    // The whole ScenarioSyncHash differs from the stored source, but its
                    // TestCaseHash part is equal, so the difference lies in the other parts of the
                    // scenario hash.
                    return DetectPushActionResult.UpdateSafeChangesFlagsChanged;

                }
                else
                {
                    // Test-case content differs from the stored source while the remote is still
                    // at BelroDor's last write, so pushing overwrites nothing external.
                    return DetectPushActionResult.UpdateSafeChanges;
                }
            }
            else
            {
                //we sync to a remote which was modified since our last change
                if (lastBelroDorChangeInfo != null && lastBelroDorChangeInfo.SourceHash.TestCaseHash == remoteHash) //the other change is unrelated
                {
                    // The remote's test-case hash still equals what BelroDor wrote, so the
                    // external edit left synchronized content alone; this tests whether local
                    // moved too.
                    if (localHash == lastBelroDorChangeInfo.SourceHash)
                    {
                        // Unlike the branch above, force level 1 is not honoured here; only level
                        // 2 or above forces.
                        if (_settings.ForceSynchronizationLevel >= 2)
                        {
                            return DetectPushActionResult.UpdateForcedByUserWithNonRelevantRemoteChanges;
                        }

                        // Same link rule as above: a new untracked link alone is enough reason to
                        // push.
                        if (CheckNewUntrackedLink())
                        {
                            return DetectPushActionResult.UpdateForcedByUntrackedLinkWithNonRelevantRemoteChanges;
                        }

                        // Nothing relevant changed on either side.
                        return DetectPushActionResult.UpToDateWithNonRelevantRemoteChanges;
                    }

                    // the remote change was not relevant (only another scenario was changed) => we just continue with the local scenario's change
                    return DetectPushActionResult.UpdateSafeChangesWithNonRelevantRemoteChanges;
                }
                
                // The remote already carries the local content; pushing anyway stores the current
                // hash, so the next run sees the item as last changed by BelroDor.
                if (localHash.TestCaseHash == remoteHash)
                {
                    // someone changed the remote Test Case with the same changes we were going to do
                    return DetectPushActionResult.UpdateToResetHashOfUnchanged;
                }

                // With no change info, control reaches here only when local and remote test-case
                // hashes differ, so this test is skipped and the case becomes
                // ConflictingLocalAndRemoteChanges. Otherwise the remote changed relevantly and
                // local equals the last pushed source.
                if (lastBelroDorChangeInfo != null && lastBelroDorChangeInfo.SourceHash == localHash)
                {
                    // the remote has changed, but the local is identical to what we have already pushed
                    return DetectPushActionResult.ConflictingRemoteOnlyChange;
                }
                
                // potential conflict, we have both test case and scenario changes => resolve conflict
                return DetectPushActionResult.ConflictingLocalAndRemoteChanges;
            }
        }

        /// <summary>
        /// Returns true only when the current key and the key recorded with the last change are
        /// both non-null and differ. A null current key, missing change info, or a null recorded
        /// key all return false.
        /// </summary>
        private bool DetectConfigurationKeyConflict(ManagedWorkItemChangeInfo lastBelroDorChangeInfo, ScenarioSyncHash localHash, out string otherConfigKey)
        {
            otherConfigKey = null;

            if (localHash.ConfigKey == null || lastBelroDorChangeInfo == null)
            {
                return false;
            }

            if (lastBelroDorChangeInfo.SourceHash.ConfigKey != null && lastBelroDorChangeInfo.SourceHash.ConfigKey != localHash.ConfigKey)
            {
                // The earlier key is handed out so that the conflict message can name it.
                otherConfigKey = lastBelroDorChangeInfo.SourceHash.ConfigKey;
                _tracer.LogVerbose($"Last synced from another config: '{otherConfigKey}' (current: '{localHash.ConfigKey}')");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the remote should be updated and false when it is up to date.
        /// Conflicts may return either value, or throw SkipFromConflictException,
        /// FailFromConflictException or QuitFromConflictException.
        /// </summary>
        public bool DetectPushAction(ArtifactSyncData localArtifactSyncData, ScenarioSyncHash localHash, ArtifactSyncData remoteArtifactSyncData, TestCaseHash remoteHash, ManagedWorkItemChangeInfo lastBelroDorChangeInfo, IArtifactSyncContext artifactSyncContext)
        {
            var detectResult = DetectPushActionInternal(localArtifactSyncData, localHash, remoteArtifactSyncData, remoteHash, lastBelroDorChangeInfo, artifactSyncContext);
            // Relies on the enum order: only the first three members count as up to date.
            bool IsUpToDate() => detectResult <= DetectPushActionResult.UpToDateWithNonRelevantRemoteChanges;

            _tracer.LogDiag("Hash", $"Detected push action: '{detectResult}'");

            // Handled only when a write would follow, so up-to-date items never raise the
            // configuration message. HandleConfigurationKeyConflict may throw before the switch,
            // which blocks even safe updates.
            if (DetectConfigurationKeyConflict(lastBelroDorChangeInfo, localHash, out string remoteConfigKey) && !IsUpToDate())
            {
                HandleConfigurationKeyConflict(artifactSyncContext, remoteConfigKey);
            }

            // Each enum member has a case. Up-to-date results return false, update results return
            // true, and the two conflict results defer to ResolvePushConflict.
            switch (detectResult)
            {
                case DetectPushActionResult.UpToDate:
                    _tracer.LogDiag("Hash", "Up-to-date: The remote Test Case was not changed, and the local test case was not changed");
                    return false;

                case DetectPushActionResult.UpToDateWithDifferentRemoteHash:
                    _tracer.LogDiag("Hash", "Up-to-date: The remote Test Case was not changed, and the local test case was not changed, but the remote hash is different");
                    return false;

                case DetectPushActionResult.UpToDateWithNonRelevantRemoteChanges:
                    _tracer.LogDiag("Hash", "Up-to-date: The remote changes are not relevant, and the local test case was not changed");
                    return false;

                case DetectPushActionResult.UpdateForcedByUser:
                    _tracer.LogVerbose("Force update: The remote Test Case was not changed, and the local test case was not changed");
                    return true;

                case DetectPushActionResult.UpdateForcedByUserWithNonRelevantRemoteChanges:
                    _tracer.LogVerbose("Force update: The remote changes are not relevant, and the local test case was not changed");
                    return true;

                case DetectPushActionResult.UpdateForcedByUntrackedLink:
                    _tracer.LogVerbose("Force update: The local test case contains an untracked link to be created");
                    return true;

                case DetectPushActionResult.UpdateForcedByUntrackedLinkWithNonRelevantRemoteChanges:
                    _tracer.LogVerbose("Force update: The local test case contains an untracked link to be created");
                    return true;

                case DetectPushActionResult.UpdateToResetHashOfUnchanged:
                    _tracer.LogVerbose("Update: Both local and remote have changed in the same way, we need to reset hash");
                    return true;

                case DetectPushActionResult.UpdateSafeChanges:
                    _tracer.LogDiag("Hash", "Update: The remote Test Case was not changed, but the local has changed");
                    return true;

                case DetectPushActionResult.UpdateSafeChangesFlagsChanged:
                    _tracer.LogDiag("Hash", "Update: The remote Test Case was not changed, and the local test case was not changed, but configuration changed");
                    return true;

                case DetectPushActionResult.UpdateSafeChangesWithNonRelevantRemoteChanges:
                    _tracer.LogVerbose("Update: The remote changes are not relevant, but the local has changed");
                    return true;

                case DetectPushActionResult.UpdateSafeChangesButPotentialConflictAsRemoteAtPrevVersion:
                    _tracer.LogVerbose("POTENTIAL CONFLICT: The local test case is at a previous synchronized version of the remote");
                    return true;

                case DetectPushActionResult.ConflictingRemoteOnlyChange:
                    _tracer.LogVerbose("CONFLICT: Asked for push, but the remote Test Case has been changed.");
                    // A remote-only change is resolved exactly like a change on both sides,
                    // because pushing would overwrite the remote edit.
                    return ResolvePushConflict(localArtifactSyncData, localHash, remoteArtifactSyncData, remoteHash, artifactSyncContext);

                case DetectPushActionResult.ConflictingLocalAndRemoteChanges:
                    _tracer.LogVerbose("CONFLICT: Both the local and the remote Test Case has been changed.");
                    return ResolvePushConflict(localArtifactSyncData, localHash, remoteArtifactSyncData, remoteHash, artifactSyncContext);
            }

            // Reached only by a value that has no case above, such as a newly added enum member.
            throw new NotSupportedException(detectResult.ToString());
        }

        /// <summary>
        /// Returns normally when the push may go on and throws to stop it. Force level 2 or above
        /// turns any configured method into Update.
        /// </summary>
        private void HandleConfigurationKeyConflict(IArtifactSyncContext artifactSyncContext, string remoteConfigKey)
        {
            // Read from 'synchronization/push/configurationConflictResolution', which is separate
            // from the change-conflict setting.
            var method = _settings.Configuration.Synchronization.Push.ConfigurationConflictResolution;

            if (_settings.ForceSynchronizationLevel >= 2)
            {
                method = ConflictResolutionMethod.Update;
            }

            var errorText = $"The Test Case #{artifactSyncContext.Identifier} has been updated earlier with a different BelroDor configuration (configuration key: '{remoteConfigKey}').";
            var correctHint = "Synchronizing Test Cases by multiple BelroDor configurations might result in continuous updates. Please check the BelroDor configurations and make sure Test Cases are not synchronized with multiple configurations or change conflict resolution method at 'synchronization/push/configurationConflictResolution'.";
            var forceHint = "Use --force to override remote changes.";

            // Update and Warning let the push continue. Skip and WarningAndSkip throw
            // SkipFromConflictException. Every other value, Interactive and Fail included, falls
            // to default and throws FailFromConflictException.
            switch (method)
            {
                case ConflictResolutionMethod.Update:
                    _tracer.TraceInformation("Force overwriting conflicting change. " + errorText);
                    break;

                case ConflictResolutionMethod.Warning:
                    _tracer.TraceWarning(WarningCode.SpecSy5148, errorText + " It is going to be overwritten now. " + correctHint, artifactLine: artifactSyncContext);
                    break;

                case ConflictResolutionMethod.Skip:
                    _tracer.TraceHint("Skip updating remote Test Case because of a conflict. " + errorText + " " + forceHint);
                    throw new SkipFromConflictException();

                case ConflictResolutionMethod.WarningAndSkip:
                    _tracer.TraceWarning(WarningCode.SpecSy5149, "Skip updating remote Test Case because of a conflict. " + errorText + " " + correctHint + " " + forceHint, artifactLine: artifactSyncContext);
                    throw new SkipFromConflictException();

                default:
                    throw new FailFromConflictException("Could not update Test Case because of an unresolved conflict. " + errorText + " " + correctHint + " " + forceHint);
            }
        }

        /// <summary>
        /// Asks the user which side wins. source is the side that would be overwritten. Picking
        /// source means skip, picking the other side means update. For example, a push passes Remote:
        /// choosing Remote gives Skip, and choosing Local gives Update.
        /// </summary>
        private ConflictResolutionMethod ResolveConflictInteractively(ArtifactSyncData localArtifactSyncData, TestCaseHash localHash, ArtifactSyncData remoteArtifactSyncData, TestCaseHash remoteHash, IArtifactSyncContext artifactSyncContext, ConflictResolutionResult source)
        {
            // The prompt describes the choice in terms of the other side. Example: source Remote
            // gives target Local, and the prompt says choosing local will update remote.
            var target = (source == ConflictResolutionResult.Remote) ? ConflictResolutionResult.Local : ConflictResolutionResult.Remote;

            ConflictResolutionResult decision = _conflictResolver.ResolveConflict($"Conflict: Test Case #{artifactSyncContext.Identifier} has been updated both in Azure DevOps and locally. Which version you want to choose? (Choosing {target.ToString().ToLower()} will update {source.ToString().ToLower()} version.)", localArtifactSyncData, remoteArtifactSyncData, localHash, remoteHash, artifactSyncContext.SourceDocument.KeywordParser);
            switch (decision)
            {
                case ConflictResolutionResult.Local:
                case ConflictResolutionResult.Remote:
                    // Choosing the side that would be overwritten keeps it, so the result is Skip.
                    // Choosing the other side lets it overwrite, so the result is Update.
                    if (source == decision)
                    {
                        return ConflictResolutionMethod.Skip;
                    }
                    else
                    {
                        return ConflictResolutionMethod.Update;
                    }

                // Returns the plain method for this conflict only; nothing here stores the
                // "always" choice.
                case ConflictResolutionResult.AlwaysSkip:
                    return ConflictResolutionMethod.Skip;

                case ConflictResolutionResult.AlwaysFail:
                    return ConflictResolutionMethod.Fail;

                case ConflictResolutionResult.Quit:
                    // Thrown straight out, so the caller of DetectPushAction or DetectPullAction
                    // receives it.
                    throw new QuitFromConflictException();
            }

            // Any other decision gives WarningAndSkip. The resolve methods have no case for it, so
            // it reaches their default branch, which warns and skips.
            return ConflictResolutionMethod.WarningAndSkip;
        }

        /// <summary>
        /// Turns the configured push conflict method into a decision: true overwrites the remote,
        /// and a skip or fail throws.
        /// </summary>
        private bool ResolvePushConflict(ArtifactSyncData localArtifactSyncData, ScenarioSyncHash localHash, ArtifactSyncData remoteArtifactSyncData, TestCaseHash remoteHash, IArtifactSyncContext artifactSyncContext)
        {
            var method = _settings.Configuration.Synchronization.Push.ConflictResolution;

            // Force level 2 or above returns true before any prompt. With Update configured, this
            // check is bypassed, but the switch returns true anyway with a different log line.
            if (method != ConflictResolutionMethod.Update && _settings.ForceSynchronizationLevel >= 2)
            {
                _tracer.TraceInformation($"Test Case #{artifactSyncContext.Identifier} has been updated both remote and local. Force overriding conflicting remote change.");
                return true;
            }

            // Interactive is replaced by the user's answer, so it never reaches the switch itself.
            // Remote is passed as the source because a push overwrites the remote.
            if (method == ConflictResolutionMethod.Interactive)
            {
                method = ResolveConflictInteractively(localArtifactSyncData, localHash.TestCaseHash, remoteArtifactSyncData, remoteHash, artifactSyncContext, ConflictResolutionResult.Remote);
            }

            switch (method)
            {
                case ConflictResolutionMethod.Update:
                    _tracer.LogVerbose($"Conflict resolution: Synchronization will override remote changes.");
                    return true;

                case ConflictResolutionMethod.Warning:
                    _tracer.TraceWarning(WarningCode.SpecSy5146, $"The conflicting changes of the remote Test Case #{artifactSyncContext.Identifier} will be overwritten.", artifactLine: artifactSyncContext);
                    return true;

                case ConflictResolutionMethod.Skip:
                    _tracer.TraceHint("Skip updating remote Test Case because of a change conflict. In order to choose different conflict resolution method, please set 'synchronization/push/conflictResolution' to a different value.");
                    throw new SkipFromConflictException();

                // Catches WarningAndSkip and any other value not listed. C# picks the case by
                // value, so placing default before Fail does not change matching.
                default:
                    _tracer.TraceWarning(WarningCode.SpecSy5130, $"The remote Test Case #{artifactSyncContext.Identifier} could not be updated from the local test case '{localArtifactSyncData.Title}' because of an unresolved conflict.", artifactLine: artifactSyncContext);
                    throw new SkipFromConflictException();

                case ConflictResolutionMethod.Fail:
                    // Thrown for Fail, whether it came from the setting or from an "always fail"
                    // answer.
                    throw new FailFromConflictException($"The remote Test Case #{artifactSyncContext.Identifier} could not be updated based on the local test case '{localArtifactSyncData.Title}' because of an unresolved conflict. Use --force to override remote changes without conflict resolution.");
            }
        }

        /// <summary>
        /// Returns true when the local side should be rewritten from the remote. Unlike the push
        /// path, it compares only TestCaseHash values and does not recalculate older hash versions.
        /// </summary>
        public bool DetectPullAction(ArtifactSyncData localArtifactSyncData, TestCaseHash localHash, ArtifactSyncData remoteArtifactSyncData, TestCaseHash remoteHash, ManagedWorkItemChangeInfo lastBelroDorChangeInfo, ManagedWorkItemSynchronizer testCaseSynchronizer, IArtifactSyncContext artifactSyncContext)
        {
            // False when the item was never synchronized.
            bool wasSynchronizedBefore = lastBelroDorChangeInfo != null;
            bool lastChangedByBelroDor = lastBelroDorChangeInfo?.LastChangedByBelroDor == true;
            // True when the item was never synchronized, or when its last change was not made by
            // BelroDor.
            bool lastChangedByExternalToolOrUser = !wasSynchronizedBefore || !lastBelroDorChangeInfo.LastChangedByBelroDor;

            // The received line is empty when there is no change info.
            _tracer.LogDiag("Hash", $"Local hash:    {localHash.GetDiagHashRepresentation()} (V{localHash.HashVersion})");
            _tracer.LogDiag("Hash", $"Remote hash:   {remoteHash.GetDiagHashRepresentation()} (V{remoteHash.HashVersion})");
            _tracer.LogDiag("Hash", $"Received hash: {lastBelroDorChangeInfo?.SourceHash.GetDiagHashRepresentation()} (V{lastBelroDorChangeInfo?.SourceHash.TestCaseHash.HashVersion})");

            // Covers both never-synchronized items and items whose last change came from somewhere
            // other than BelroDor.
            if (lastChangedByExternalToolOrUser)
            {
                // we pulling because of a previous external change (or belrodor configuration change)

                if (!wasSynchronizedBefore)
                {
                    // With no recorded hash there is nothing to compare against, so the item is
                    // always pulled without a conflict check.
                    _tracer.LogVerbose($"Test Case #{testCaseSynchronizer.Id} was never synchronized => pull");
                    return true;
                }

                // Compared with the hash BelroDor last wrote: if the remote still matches it, the
                // external edit did not touch synchronized content, so there is nothing to pull.
                if (lastBelroDorChangeInfo.SourceHash.TestCaseHash == remoteHash)
                {
                    _tracer.LogVerbose($"Test Case #{testCaseSynchronizer.Id} has been changed, but changes were not related to the source scenario => do not pull (skip)");
                    return false;
                }

                // Local still matches BelroDor's last write and only the remote moved, so pulling
                // loses no local edit.
                if (lastBelroDorChangeInfo.SourceHash.TestCaseHash == localHash)
                {
                    _tracer.LogVerbose($"Test Case #{testCaseSynchronizer.Id} has been updated in Azure DevOps => pull");
                    return true;
                }

                // Both sides moved away from the stored hash to the same content, so a pull would
                // change nothing.
                if (remoteHash == localHash)
                {
                    _tracer.LogVerbose($"Test Case #{testCaseSynchronizer.Id} has been updated both in Azure DevOps and in the feature file to the same value => do not pull (skip)");
                    return false;
                }

                // we have a potential conflict, lets resolve...
                _tracer.LogVerbose($"Conflict resolution: POTENTIAL CONFLICT: Test Case #{testCaseSynchronizer.Id} has been updated both in Azure DevOps and locally.");
                // All three hashes differ pairwise, so both sides changed, and the configured pull
                // resolution decides.
                return ResolvePullConflict(localArtifactSyncData, localHash, remoteArtifactSyncData, remoteHash, artifactSyncContext);
            }
            else
            {
                // we sync after a BelroDor change

                if (lastBelroDorChangeInfo.SourceHash.TestCaseHash == localHash)
                {
                    // apparently only BelroDor changed, there are no Test Case changes

                    if ((_settings.ForceSynchronizationLevel >= 2) || ((_settings.ForceSynchronizationLevel == 1) && (localHash != remoteHash)))
                    {
                        // Level 2 or above always forces. Level 1 forces only if the local and
                        // remote test-case hashes differ. Both apply only when local still equals
                        // the stored hash.
                        _tracer.LogVerbose("Forced changing the scenario, even though the Test Case looks to be unchanged");
                        return true;
                    }
                }

                // Every other case after a BelroDor change stops here, including when local no
                // longer matches the stored hash.
                return false;
            }
        }

        /// <summary>
        /// Mirrors ResolvePushConflict but uses the pull settings. True rewrites the local test
        /// case.
        /// </summary>
        private bool ResolvePullConflict(ArtifactSyncData localArtifactSyncData, TestCaseHash localHash, ArtifactSyncData remoteArtifactSyncData, TestCaseHash remoteHash, IArtifactSyncContext artifactSyncContext)
        {
            var method = _settings.Configuration.Synchronization.Pull.ConflictResolution;

            // Force level 2 or above overrides any method except Update, which returns true
            // through the switch anyway.
            if (method != ConflictResolutionMethod.Update && _settings.ForceSynchronizationLevel >= 2)
            {
                _tracer.TraceInformation($"Test Case #{artifactSyncContext.Identifier} has been updated both in Azure DevOps and locally. Force updating conflicting change.");
                return true;
            }

            if (method == ConflictResolutionMethod.Interactive)
            {
                // Local is passed as the source, so choosing Local gives Skip and choosing Remote
                // gives Update.
                method = ResolveConflictInteractively(localArtifactSyncData, localHash, remoteArtifactSyncData, remoteHash, artifactSyncContext, ConflictResolutionResult.Local);
            }

            switch (method)
            {
                case ConflictResolutionMethod.Update:
                    _tracer.LogVerbose($"Conflict resolution: Synchronization will override a local change done by a user.");
                    return true;

                case ConflictResolutionMethod.Warning:
                    _tracer.TraceWarning(WarningCode.SpecSy5147, $"The conflicting changes of the local test case '{localArtifactSyncData.Title}' (#{artifactSyncContext.Identifier}) will be overwritten.", artifactLine: artifactSyncContext);
                    return true;

                case ConflictResolutionMethod.Skip:
                    _tracer.TraceHint("Skip updating local test case because of a change conflict. In order to choose different conflict resolution method, please set 'synchronization/pull/conflictResolution' to a different value.");
                    throw new SkipFromConflictException();

                // Also reached by WarningAndSkip. The warning is followed by
                // SkipFromConflictException.
                default:
                    _tracer.TraceWarning(WarningCode.SpecSy5127, $"The local test case '{localArtifactSyncData.Title}' (#{artifactSyncContext.Identifier}) could not be updated because of an unresolved conflict.", artifactLine: artifactSyncContext);
                    throw new SkipFromConflictException();

                case ConflictResolutionMethod.Fail:
                    // Fail throws rather than skipping, so the caller sees a failure instead of a
                    // skipped item.
                    throw new FailFromConflictException($"The local test case '{localArtifactSyncData.Title}' (#{artifactSyncContext.Identifier}) could not be updated because of an unresolved conflict. Use --force to override remote changes without conflict resolution.");
            }
        }

        /// <summary>
        /// Brings local and remote hashes down to the hash version stored with the last BelroDor
        /// change, so all three can be compared. For example, with V3 local and remote and a V2
        /// received hash, both are recalculated as V2. A calculator returning null means that
        /// version is unsupported; the newer hash is kept, and the notice is shown at most once.
        /// </summary>
        private void RecalculateHashesForOldHashVersions(ArtifactSyncData localArtifactSyncData, ArtifactSyncData remoteArtifactSyncData, ManagedWorkItemChangeInfo lastBelroDorChangeInfo, IArtifactSyncContext artifactSyncContext, ref ScenarioSyncHash localHash, ref TestCaseHash remoteHash)
        {
            // Without change info there is no stored version to match, so both hashes stay
            // unchanged.
            if (lastBelroDorChangeInfo != null)
            {
                int receivedHashVersion = lastBelroDorChangeInfo.SourceHash.TestCaseHash.HashVersion;
                // Only hashes newer than the stored version are recomputed. An older local or
                // remote hash is never raised to match.
                if (localHash.TestCaseHash.HashVersion > receivedHashVersion || remoteHash.HashVersion > receivedHashVersion)
                {
                    _tracer.LogVerbose($"Using V{receivedHashVersion} hash calculation to detect changes, because the remote version is calculated with that.");

                    // The local function captures this flag, so the notice appears once even when
                    // both recalculations fail.
                    bool unsupportedHasInfoShown = false;

                    void ShowUnsupportedHashInfo()
                    {
                        if (unsupportedHasInfoShown)
                        {
                            return;
                        }

                        _tracer.TraceInformation($"Remote Test Case used unsupported V{receivedHashVersion} hash calculation => treated as outdated.");
                        unsupportedHasInfoShown = true;
                    }

                    if (localHash.TestCaseHash.HashVersion > receivedHashVersion)
                    {
                        // A null result means the calculator does not support the stored version.
                        var oldLocalHash = _syncHashCalculator.CalculateForLocal(localArtifactSyncData, receivedHashVersion);
                        if (oldLocalHash != null)
                        {
                            var fieldUpdatesHash = _syncHashCalculator.CalculateFieldUpdatesHash(artifactSyncContext, receivedHashVersion);
                            var flagsHash = _syncHashCalculator.CalculateFlagsHash(localArtifactSyncData, receivedHashVersion);
                            // The field-updates hash comes from the sync context and the flags
                            // hash from local data, both at the old version. ConfigKey carries
                            // over unchanged.
                            localHash = new ScenarioSyncHash(oldLocalHash, fieldUpdatesHash, flagsHash, localHash.ConfigKey);
                        }
                        else
                        {
                            // The newer local hash stays in place and is compared as it is.
                            ShowUnsupportedHashInfo();
                        }
                    }

                    if (remoteHash.HashVersion > receivedHashVersion)
                    {
                        // Only the remote test-case hash is recalculated, because the remote side
                        // has no scenario parts.
                        var oldRemoteHash = _syncHashCalculator.CalculateForRemote(remoteArtifactSyncData, receivedHashVersion);
                        if (oldRemoteHash != null)
                        {
                            remoteHash = oldRemoteHash;
                        }
                        else
                        {
                            ShowUnsupportedHashInfo();
                        }
                    }

                    // Logged again so the diagnostic output shows the values that were actually
                    // compared.
                    _tracer.LogDiag("Hash", $"Local hash:    {localHash.GetDiagHashRepresentation()} (V{localHash.TestCaseHash.HashVersion})");
                    _tracer.LogDiag("Hash", $"Remote hash:   {remoteHash.GetDiagHashRepresentation()} (V{remoteHash.HashVersion})");
                    _tracer.LogDiag("Hash", $"Received hash: {lastBelroDorChangeInfo.SourceHash.GetDiagHashRepresentation()} (V{lastBelroDorChangeInfo.SourceHash.TestCaseHash.HashVersion})");
                }
            }
        }
    }
}
