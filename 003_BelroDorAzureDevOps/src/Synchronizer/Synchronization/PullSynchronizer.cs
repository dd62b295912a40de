/*
 * Pulls a changed test case back into a scenario of a feature file. It opens the test case by id
 * and builds source data and hashes for both the local scenario and the remote test case. It then
 * asks the action detector whether a pull is due, and if so rewrites the scenario body and its
 * examples through the updater. The return value tells the caller whether the updater holds edits
 * that still need writing.
 */
using System;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public class PullSynchronizer : SynchronizerBase
    {
        public PullSynchronizer(SyncSettings settings, ScenarioSyncServices scenarioSyncServices, TestCaseManager testCaseManager, BelroDorTracer tracer, ActionDetector actionDetector, TestCaseFormatter testCaseFormatter) : base(settings, scenarioSyncServices, testCaseManager, tracer, actionDetector, testCaseFormatter)
        {
        }

        public bool ChangeScenario(ScenarioSyncContext scenarioSyncContext, int testCaseId, IFeatureFileUpdater updater)
        {
            ITestCaseSynchronizer tcSynchronizer = OpenTestCaseSynchronizer(testCaseId);
            // The context is given the opened test case before any source data is built from it.
            scenarioSyncContext.TestCaseSynchronizer = tcSynchronizer;
            TestCaseSourceData localTestCaseSource = GetLocalTestCaseSource(scenarioSyncContext);
            TestCaseHash localHash = CalculateLocalTestCaseHash(localTestCaseSource);
            TestCaseSourceData remoteTestCaseSource = GetRemoteTestCaseSource(scenarioSyncContext, tcSynchronizer);
            TestCaseHash remoteHash = remoteTestCaseSource.CalculateHash(_settings);
            TestCaseChangeInfo lastChange = tcSynchronizer.GetLastChangeInfo();
            // A false answer from the detector ends the pull with no edits made to the updater.
            if (!_actionDetector.DetectPullAction(localTestCaseSource, localHash, remoteTestCaseSource, remoteHash, lastChange, tcSynchronizer))
            {
                _tracer.LogDebug("No change detected on the test case to be pulled.");
                return false;
            }

            _tracer.LogDebug("Changing scenario in feature file... The scenario has to be re-synchronized for the proper synchronization of the automation.");
            // The local text keeps its tags unchanged, while the remote text has its tags mapped
            // back by the configured transformation, so the two are compared in the same tag form.
            var syncLocalTitleText = localTestCaseSource.GetTransformedScenarioText(new IdenticalTagTransformation(),false);
            var syncRemoteTitleText = remoteTestCaseSource.GetTransformedScenarioText(_settings.TagTransformation,false);

            if (!syncLocalTitleText.Equals(syncRemoteTitleText))
            {
                // The replacement text starts with the link tag, so the scenario stays linked:
                // with prefix "tc" and id 42 the first line is "@tc:42".
                updater.ReplaceScenarioWithoutExamples(scenarioSyncContext.Scenario, $"@{_settings.TestCaseTagPrefix}:{tcSynchronizer.Id}" + Environment.NewLine + syncRemoteTitleText);
            }
            // Parameter rows are compared in order, one dictionary per example row, so reordered
            // rows also count as a change and the examples are replaced.
            if (!remoteTestCaseSource.ParamValues.SequenceEqual(localTestCaseSource.ParamValues, DictionaryEquivalenceComparer<string, string>.Instance))
            {
                updater.ReplaceExamples(scenarioSyncContext.Scenario, remoteTestCaseSource.ParamValues, remoteTestCaseSource.GetScenarioOutlineExamplesText());
            }

            // The result comes from the updater's dirty flag, not from whether either replace
            // branch ran.
            return updater.IsDirty;
        }
    }
}
