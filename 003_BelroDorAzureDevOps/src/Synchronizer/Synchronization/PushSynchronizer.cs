/*
 * Pushes scenarios of a feature file to test case work items. LinkScenario creates a new test
 * case, while UpdateScenario opens an existing one and first asks the action detector whether a
 * push is due. Both fill the test case in the same order: UpdateTestCase writes the source hash,
 * automation, title, tags, links, steps and parameters; UpdateAdditionalFields writes the state
 * and custom fields; SaveTestCase then saves. The stored source hash combines the scenario hash
 * with hashes of the resolved custom field updates and the synchronization flags. As a result, a
 * change to either of those settings also shows up as a difference in the hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.SpecFlow;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Synchronization
{
    public class PushSynchronizer : SynchronizerBase
    {
        /// <summary>
        /// Finds the test method for the automation fields of a test case.
        /// </summary>
        private readonly ITestMethodLocator _testMethodLocator;
        /// <summary>
        /// Resolves placeholders in the configured custom field updates, both for hashing and for
        /// writing the field values.
        /// </summary>
        private readonly CustomUpdatePlaceholderResolver _customUpdatePlaceholderResolver;

        public PushSynchronizer(ScenarioSyncServices scenarioSyncServices, SyncSettings settings, ITestMethodLocator testMethodLocator, BelroDorTracer tracer, ActionDetector actionDetector, TestCaseManager testCaseManager, TestCaseFormatter testCaseFormatter, CustomUpdatePlaceholderResolver customUpdatePlaceholderResolver) : base(settings, scenarioSyncServices, testCaseManager, tracer, actionDetector, testCaseFormatter)
        {
            _testMethodLocator = testMethodLocator;
            _customUpdatePlaceholderResolver = customUpdatePlaceholderResolver;
        }

        /// <summary>
        /// Creates and saves a test case for an unlinked scenario and returns the id it gets on
        /// saving.
        /// </summary>
        public int LinkScenario(ScenarioSyncContext scenarioSyncContext)
        {
            ITestCaseSynchronizer tcSynchronizer = _testCaseManager.Create();
            scenarioSyncContext.TestCaseSynchronizer = tcSynchronizer;
            
            TestCaseSourceData localTestCaseSource = GetLocalTestCaseSource(scenarioSyncContext);
            ScenarioSyncHash localHash = CalculateLocalSyncHash(scenarioSyncContext, localTestCaseSource);

            // Field defaults are set before the custom field updates, which UpdateAdditionalFields
            // applies later for the same test case.
            if (_settings.Configuration.Customizations.FieldDefaults.Enabled)
            {
                foreach (var item in _settings.Configuration.Customizations.FieldDefaults.DefaultValues)
                {
                    tcSynchronizer.SetCustomFieldValue(item.Key, item.Value); 
                }
            }
            // A null path leaves the area path, and likewise the iteration path below, as the new
            // test case has it.
            if (_settings.AreaPathForCreate != null)
            {
                tcSynchronizer.AreaPath = _settings.AreaPathForCreate;
            }
            if (_settings.IterationPathForCreate != null)
            {
                tcSynchronizer.IterationPath = _settings.IterationPathForCreate;
            }

            UpdateTestCase(scenarioSyncContext, tcSynchronizer, localHash, localTestCaseSource);
            UpdateAdditionalFields(scenarioSyncContext);
            return SaveTestCase(tcSynchronizer);
        }

        /// <summary>
        /// Returns false when the detector finds nothing to push, or when refilling leaves the test
        /// case unchanged and the force level is below 3. Otherwise the test case is saved and true
        /// is returned.
        /// </summary>
        public bool UpdateScenario(ScenarioSyncContext scenarioSyncContext, int testCaseId, List<Action<ScenarioSyncContext>> onBeforeSaveHandlers = null)
        {
            ITestCaseSynchronizer tcSynchronizer = OpenTestCaseSynchronizer(testCaseId);
            scenarioSyncContext.TestCaseSynchronizer = tcSynchronizer;
            TestCaseSourceData localTestCaseSource = GetLocalTestCaseSource(scenarioSyncContext);
            ScenarioSyncHash localHash = CalculateLocalSyncHash(scenarioSyncContext, localTestCaseSource);
            TestCaseSourceData remoteTestCaseSource = GetRemoteTestCaseSource(scenarioSyncContext,tcSynchronizer);
            TestCaseHash remoteHash = remoteTestCaseSource.CalculateHash(_settings);
            TestCaseChangeInfo lastChange = tcSynchronizer.GetLastChangeInfo();

            if (!_actionDetector.DetectPushAction(localTestCaseSource, localHash, remoteTestCaseSource, remoteHash, lastChange, tcSynchronizer))
            {
                _tracer.LogDebug("Test case is detected to be up-to-date.");
                return false;
            }

            UpdateTestCase(scenarioSyncContext, tcSynchronizer, localHash, localTestCaseSource);
            // Force level 4 or more marks the test case dirty, so UpdateAdditionalFields also
            // applies the modified state. Level 3 only goes on to the custom field updates and the
            // save; the state is not changed, since it depends on IsDirty.
            if (!tcSynchronizer.IsDirty)
            {
                if (_settings.ForceSynchronizationLevel >= 4)
                {
                    _tracer.LogDebug(GetType().Name + ": Forced saving test case, even though it is reported unchanged");
                    tcSynchronizer.IsDirty = true;
                }
                else if (_settings.ForceSynchronizationLevel >= 3) 
                {
                    _tracer.LogDebug(GetType().Name + ": Forced performing on-update only changes, even though it is reported unchanged");
                }
                else
                {
                    return false;
                }
            }
            UpdateAdditionalFields(scenarioSyncContext);
            // Handlers run in list order after the additional fields are set and just before the
            // save.
            onBeforeSaveHandlers?.ForEach(h => h.Invoke(scenarioSyncContext));
            SaveTestCase(tcSynchronizer);

            return true;
        }

        /// <summary>
        /// Builds the hash stored on the test case. The custom field part is null unless custom
        /// field updates are enabled and at least one is configured. The flags part is null when
        /// the flags hash is 0 or less; a value of 5 is stored as "5".
        /// </summary>
        private ScenarioSyncHash CalculateLocalSyncHash(ScenarioSyncContext scenarioSyncContext, TestCaseSourceData localTestCaseSource)
        {
            string customFieldUpdateHash = null;
            if (_settings.Configuration.Customizations.CustomFieldUpdates.Enabled
                && _settings.Configuration.Customizations.CustomFieldUpdates.Updates.Any())
            {
                customFieldUpdateHash = HashCalculator.CalculateHash(_customUpdatePlaceholderResolver.ResolvePlaceholders(scenarioSyncContext, _settings.Configuration.Customizations.CustomFieldUpdates.Updates));
            }
            var flagHashValue = _settings.Configuration.Synchronization.CalculateFlagsHash(scenarioSyncContext.IsScenarioOutline);
            string flagHashStr = null;
            if (flagHashValue>0)
            {
                flagHashStr = flagHashValue.ToString();
            }
            return new ScenarioSyncHash(CalculateLocalTestCaseHash(localTestCaseSource), customFieldUpdateHash, flagHashStr);
        }

        private void UpdateTestCase(ScenarioSyncContext scenarioSyncContext, ITestCaseSynchronizer testCaseSynchronizer, ScenarioSyncHash localHash, TestCaseSourceData localTestCaseSource)
        {
            // The hash is written first, so it reflects the same local source that the fields
            // below are filled from.
            testCaseSynchronizer.SetSourceHash(localHash);

            // Automation is written only when it is enabled and the scenario has none of the skip
            // tags. In every other case it is cleared.
            if (_settings.Configuration.Synchronization.Automation.Enabled && 
                !ScenarioSyncServices.IsTaggedWithAny(scenarioSyncContext, _settings.SkipAutomationForTags))
            {
                var automationInfo = _testMethodLocator.FindTestMethod(_settings, scenarioSyncContext);
                if (automationInfo != null)
                {
                    testCaseSynchronizer.SetAutomation(automationInfo.TestMethodName, automationInfo.AssemblyFileName);
                }
                else
                {
                    // When no test method is found, a warning is traced and the existing
                    // automation fields are left as they are.
                    _tracer.TraceWarning("Configuring automated test case failed: Unable to detect test case method. Automated test cases are only supported by Azure DevOps for MsTest test methods.");
                }
            }
            else
            {
                testCaseSynchronizer.ClearAutomation();
            }

            testCaseSynchronizer.Title = _testCaseFormatter.FormatTestCaseTitle(localTestCaseSource.ScenarioKeyword, localTestCaseSource.ScenarioName);
            testCaseSynchronizer.SetTags(localTestCaseSource.Tags);
            testCaseSynchronizer.SetLinks(localTestCaseSource.Links);
            // Steps are formatted first and then merged, so expected results come from the already
            // formatted steps.
            testCaseSynchronizer.SetActions(MergeStepDataToExpected(localTestCaseSource.TestSteps.Select(step => _testCaseFormatter.FormatStep(step))).ToArray());
            // Parameter values are written only for scenario outlines.
            if (scenarioSyncContext.IsScenarioOutline)
            {
                testCaseSynchronizer.SetParameterValues(localTestCaseSource.ParamValues);
            }
        }

        private void UpdateAdditionalFields(ScenarioSyncContext scenarioSyncContext)
        {
            var testCaseSynchronizer = scenarioSyncContext.TestCaseSynchronizer;
            // The modified state is set only when something already made the test case dirty and a
            // state is configured.
            if (testCaseSynchronizer.IsDirty && _settings.ModifiedTestCaseState != null)
            {
                testCaseSynchronizer.State = _settings.ModifiedTestCaseState;
            }

            if (_settings.Configuration.Customizations.CustomFieldUpdates.Enabled)
            {
                // Placeholders are resolved again here with the same inputs as in
                // CalculateLocalSyncHash, so the written values match the hashed ones.
                foreach (var item in _customUpdatePlaceholderResolver.ResolvePlaceholders(scenarioSyncContext, _settings.Configuration.Customizations.CustomFieldUpdates.Updates))
                {
                    testCaseSynchronizer.SetCustomFieldValue(item.Key, item.Value); 
                }
            }
        }

        private static int SaveTestCase(ITestCaseSynchronizer testCaseSynchronizer)
        {
            try
            {
                testCaseSynchronizer.Save();
                return testCaseSynchronizer.Id;
            }
            catch (Exception ex) when (EventTracking.EventTracker.IsNormalError(ex))
            {
                throw new BelroDorException("Unable to save test case work item.", ex);
            }
        }

        /// <summary>
        /// Runs lazily and holds back one step at a time. When the setting is on, a step carrying
        /// an expected result is folded into the held step if that step has none yet, and the
        /// folded step itself is not returned. For example, A without a result followed by T1 with
        /// result x and then T2 with result y gives A with x, then T2 with y. The held step objects
        /// are changed in place.
        /// </summary>
        private IEnumerable<TestStepData> MergeStepDataToExpected(IEnumerable<TestStepData> source)
        {
            if (!_settings.UseExpectedResultForThenSteps)
            {
                foreach (TestStepData testStepData in source)
                {
                    yield return testStepData;
                }
            }
            else
            {
                TestStepData previousNonThenStep = null;
                foreach (TestStepData testStepData in source)
                {
                    if (testStepData.HtmlExpectedResult.ContainsValue && previousNonThenStep != null && previousNonThenStep.HtmlExpectedResult.IsEmpty)
                    {
                        previousNonThenStep.HtmlExpectedResult = testStepData.HtmlExpectedResult;
                    }
                    else
                    {
                        if (previousNonThenStep != null)
                        {
                            yield return previousNonThenStep;
                        }
                        // A step that cannot be folded, including the first step, becomes the new
                        // held step once the previous one has been returned.
                        previousNonThenStep = testStepData;
                    }
                }

                // The last held step is returned after the loop, so it is not lost.
                if (previousNonThenStep != null)
                {
                    yield return previousNonThenStep;
                }
            }
        }
    }
}
