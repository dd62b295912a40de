/*
 * Pushes local scenarios into test case work items. LinkScenario creates a new test case, and
 * UpdateScenario opens an existing one and saves it only when a push is detected as needed. Both
 * compute a local sync hash made of a content part, a custom-update part and a flags part. They
 * then fill the synchronizer through UpdateTestCase, apply state, custom-field and link
 * customizations in UpdateAdditionalFields, save, and may reset the state with a second save.
 * Edits to the local scenario file are never made directly; they are queued as named actions on
 * the context's LocalTestCaseContainerUpdateActions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.SpecFlow;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.TfsIntegration.Diff;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

using BelroDor.AzureDevOps.Integration;

namespace BelroDor.AzureDevOps.Synchronization
{
    /// <summary>
    /// Settings, tracer, test case manager, formatter and action detector used here are inherited
    /// from SynchronizerBase rather than declared in this class.
    /// </summary>
    public class PushSynchronizer : SynchronizerBase
    {
        private readonly ITestMethodLocator _testMethodLocator;
        /// <summary>
        /// Resolves placeholders in configured field templates and link targets against the current
        /// TestCaseSyncContext.
        /// </summary>
        private readonly CustomUpdatePlaceholderResolver _customUpdatePlaceholderResolver;
        /// <summary>
        /// Passed to TestCaseSynchronizer.LinkEqual so duplicate detection of on-change links takes
        /// relation types into account.
        /// </summary>
        private readonly RelationTypes _relationTypes;

        public PushSynchronizer(TagServices tagServices, SyncSettings settings, ITestMethodLocator testMethodLocator, BelroDorTracer tracer, ActionDetector actionDetector, TestCaseManager testCaseManager, TestCaseFormatter testCaseFormatter, CustomUpdatePlaceholderResolver customUpdatePlaceholderResolver, LocalTestCaseAnalyzerProvider localTestCaseAnalyzerProvider, ITestCaseSyncHashCalculator testCaseSyncHashCalculator, RelationTypes relationTypes, RemoteTestCaseParser remoteTestCaseParser) : base(settings, tagServices, testCaseManager, tracer, actionDetector, testCaseFormatter, localTestCaseAnalyzerProvider, testCaseSyncHashCalculator, remoteTestCaseParser)
        {
            _testMethodLocator = testMethodLocator;
            _customUpdatePlaceholderResolver = customUpdatePlaceholderResolver;
            _relationTypes = relationTypes;
        }

        /// <summary>
        /// The synchronizer and local source are stored on the context before the hash is computed,
        /// because GetCustomFieldUpdatesForHash and the placeholder resolver read them from the
        /// context. The link tag is queued only after SaveTestCase returns, since the new id exists
        /// only after saving; a failed save throws before the tag is queued.
        /// </summary>
        public TestCaseIdentifier LinkScenario(TestCaseSyncContext testCaseSyncContext, string tagPrefix)
        {
            var testCaseSynchronizer = _testCaseManager.Create();
            testCaseSyncContext.TestCaseSynchronizer = testCaseSynchronizer;

            var sourceData = GetLocalTestCaseSource(testCaseSyncContext);
            testCaseSyncContext.LocalTestCaseSource = sourceData;

            ScenarioSyncHash localHash = CalculateLocalSyncHash(testCaseSyncContext);

            // Field defaults, area path and iteration path are applied only here on creation,
            // never by UpdateScenario.
            if (_settings.Configuration.Customizations.FieldDefaults.Enabled)
            {
                UpdateCustomFields(_settings.Configuration.Customizations.FieldDefaults.DefaultValues, testCaseSynchronizer, testCaseSyncContext);
            }

            // A null setting leaves the synchronizer's own area path untouched; the iteration path
            // below follows the same rule.
            if (_settings.AreaPathForCreate != null)
            {
                testCaseSynchronizer.AreaPath = _settings.AreaPathForCreate;
            }

            if (_settings.IterationPathForCreate != null)
            {
                testCaseSynchronizer.IterationPath = _settings.IterationPathForCreate;
            }

            UpdateTestCase(testCaseSyncContext, testCaseSynchronizer, localHash, sourceData);

            // changedWithoutFlags defaults to true here, so on-change links are always considered
            // for a newly created test case.
            UpdateAdditionalFields(testCaseSyncContext);

            var testCaseId = SaveTestCase(testCaseSynchronizer);

            OnTestCaseSaved(testCaseSyncContext);

            // The tuple pairs a description with an action that the scenario file updater runs
            // later.
            testCaseSyncContext.LocalTestCaseContainerUpdateActions.Add((
                "Add Test Case link tag",
                (u) => u.SetTestCaseLink(testCaseSyncContext.LocalTestCase, new TestCaseLink(testCaseId, tagPrefix))));

            return testCaseId;
        }

        /// <summary>
        /// With no resolved values the loop sets nothing; each resolved key is written as a custom
        /// field with its resolved value.
        /// </summary>
        private void UpdateCustomFields(Dictionary<string, object> fieldValueTemplates, TestCaseSynchronizer testCaseSynchronizer, TestCaseSyncContext testCaseSyncContext)
        {
            var resolvedFieldValues = _customUpdatePlaceholderResolver.ResolvePlaceholders(testCaseSyncContext, fieldValueTemplates);

            foreach (var resolvedFieldValue in resolvedFieldValues)
            {
                testCaseSynchronizer.SetCustomFieldValue(resolvedFieldValue.Key, resolvedFieldValue.Value);
            }
        }

        /// <summary>
        /// Starts from the links of the local source, which UpdateTestCase has already passed to
        /// SetLinks. It appends each configured link not already present and calls SetLinks again
        /// only if something was added, so an unchanged list is not rewritten.
        /// </summary>
        private void CreateOnChangeLinks(List<Configuration.CustomizationsConfiguration.LinkOnChangeLinkConfiguration> links, TestCaseSynchronizer testCaseSynchronizer, TestCaseSyncContext testCaseSyncContext)
        {
            var currentLinks = testCaseSyncContext.LocalTestCaseSource.Links.ToList();
            bool hasChanges = false;
            foreach (var link in links)
            {
                // A target that resolves to a non-string value becomes null through the cast and
                // is skipped like an empty one.
                var targetIdValue = _customUpdatePlaceholderResolver.ResolvePlaceholders(testCaseSyncContext, link.TargetId) as string;
                if (!string.IsNullOrWhiteSpace(targetIdValue))
                {
                    string linkTemplate = link.LinkTemplate;
                    // GetLinkIdValue may rewrite linkTemplate through the ref parameter, so the
                    // local copy, not link.LinkTemplate, goes into the new link.
                    var targetId = TagServices.GetLinkIdValue(link.TargetId, targetIdValue, ref linkTemplate);
                    var newLink = new LinkData(GenericWorkItemIdentifier.CreateExisting(targetId), link.Relationship, false) { LinkTemplate = linkTemplate, Comment = "Added by BelroDor linkOnChange customization" };

                    // Duplicates are judged by LinkEqual, not by reference. A configured link that
                    // is already on the test case, or that was added earlier in this loop, is not
                    // added twice.
                    if (!currentLinks.Any(l => TestCaseSynchronizer.LinkEqual(l, newLink, _relationTypes)))
                    {
                        currentLinks.Add(newLink);
                        hasChanges = true;
                    }
                }
            }

            if (hasChanges)
            {
                testCaseSynchronizer.SetLinks(currentLinks.ToArray());
            }
        }

        /// <summary>
        /// Returns false without saving when the test case is judged up to date, or when nothing
        /// changed and the force level is below 3. Returns true after a save. Handlers in
        /// onBeforeSaveHandlers run just before the save, so their edits are included in it.
        /// </summary>
        public bool UpdateScenario(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, List<Action<TestCaseSyncContext>> onBeforeSaveHandlers = null)
        {
            //open
            var testCaseSynchronizer = OpenTestCaseSynchronizer(testCaseId);
            testCaseSyncContext.TestCaseSynchronizer = testCaseSynchronizer;
            //get local test case

            var sourceData = GetLocalTestCaseSource(testCaseSyncContext);
            testCaseSyncContext.LocalTestCaseSource = sourceData;

            ScenarioSyncHash localHash = CalculateLocalSyncHash(testCaseSyncContext);

            //analyze local & remote is there need for change
            var remoteTestCase = GetRemoteTestCaseSource(testCaseSyncContext, testCaseSynchronizer);

            // The remote hash is recomputed from the remote content so the action detector can
            // compare it with the local hash and the last recorded change.
            var remoteHash = TestCaseSyncHashCalculator.CalculateForRemote(remoteTestCase);

            // lastChangeInfo may be null, which later code handles with the null-conditional
            // operator.
            TestCaseChangeInfo lastChangeInfo = testCaseSynchronizer.GetLastChangeInfo(testCaseSyncContext.LocalTestCaseContainer.KeywordParser);
            if (!_actionDetector.DetectPushAction(sourceData, localHash, remoteTestCase, remoteHash, lastChangeInfo, testCaseSynchronizer))
            {
                _tracer.LogVerbose("Test case is detected to be up-to-date.");
                return false;
            }

            //update TC
            UpdateTestCase(testCaseSyncContext, testCaseSynchronizer, localHash, sourceData, lastChangeInfo);

            // Example: with ForceSynchronizationLevel 4, an unchanged test case is marked dirty
            // and saved. With level 3 it stays not dirty, so UpdateAdditionalFields skips the
            // state change, but custom fields and on-change links are still applied and Save is
            // still called.
            if (!testCaseSynchronizer.IsDirty)
            {
                if (_settings.ForceSynchronizationLevel >= 4)
                {
                    _tracer.LogVerbose("Forced saving test case, even though it is reported unchanged");
                    testCaseSynchronizer.IsDirty = true;
                }
                else if (_settings.ForceSynchronizationLevel >= 3)
                {
                    _tracer.LogVerbose("Forced performing on-update only changes, even though it is reported unchanged");
                }
                else
                {
                    return false;
                }
            }

            // Ignoring flags means a change limited to the flags part of the hash does not trigger
            // on-change links.
            bool hashChanged = !localHash.EqualsWithoutFlags(lastChangeInfo?.SourceHash);
            UpdateAdditionalFields(testCaseSyncContext, hashChanged);

            onBeforeSaveHandlers?.ForEach(h => h(testCaseSyncContext));

            //push TC to TFS
            SaveTestCase(testCaseSynchronizer);

            OnTestCaseSaved(testCaseSyncContext);

            return true;
        }

        /// <summary>
        /// Collects values that influence the hash: resolved custom field updates, the automated
        /// test type, and the empty action value. The dictionary is created lazily and null is
        /// returned when none apply, so the custom-update part of the hash stays null.
        /// </summary>
        private IDictionary<string, object> GetCustomFieldUpdatesForHash(TestCaseSyncContext testCaseSyncContext)
        {
            IDictionary<string, object> customUpdates = null;
            if (_settings.Configuration.Customizations.CustomFieldUpdates.Enabled &&
                _settings.Configuration.Customizations.CustomFieldUpdates.Updates.Any())
            {
                var resolvedFields = _customUpdatePlaceholderResolver.ResolvePlaceholders(
                    testCaseSyncContext, _settings.Configuration.Customizations.CustomFieldUpdates.Updates);
                // An empty resolution result leaves customUpdates null instead of an empty
                // dictionary.
                if (resolvedFields.Count > 0)
                {
                    customUpdates = resolvedFields;
                }
            }

            if (_settings.Configuration.Synchronization.Automation.AutomatedTestType != null)
            {
                if (customUpdates == null)
                {
                    customUpdates = new Dictionary<string, object>();
                }
                customUpdates["Microsoft.VSTS.TCM.AutomatedTestType"] = _settings.Configuration.Synchronization.Automation.AutomatedTestType;
            }

            if (!string.IsNullOrWhiteSpace(_settings.Configuration.Synchronization.Format.EmptyActionValue))
            {
                // Example: with EmptyActionValue set and two Then steps, the value enters the
                // hash; with one or zero Then steps it does not.
                if (testCaseSyncContext.LocalTestCaseSource.TestSteps.Count(s => s.IsThenStep == true) > 1)
                {
                    if (customUpdates == null)
                    {
                        customUpdates = new Dictionary<string, object>();
                    }
                    customUpdates["BelroDor.EmptyActionValue"] = _settings.Configuration.Synchronization.Format.EmptyActionValue;
                }
            }

            return customUpdates;
        }

        /// <summary>
        /// Each part is optional: the custom part is null when there are no updates, and the flags
        /// part is null unless the flags code is greater than zero.
        /// </summary>
        private ScenarioSyncHash CalculateLocalSyncHash(TestCaseSyncContext testCaseSyncContext)
        {
            string customUpdatesHash = null;
            var customUpdates = GetCustomFieldUpdatesForHash(testCaseSyncContext);
            if (customUpdates != null)
            {
                customUpdatesHash = StringHashProvider.ComputeHash(customUpdates);
            }

            string flagsHash = null;
            var flagsHashCode = _settings.Configuration.Synchronization.CalculateFlagsHash(testCaseSyncContext.IsDataDrivenTest);
            if (flagsHashCode > 0)
            {
                flagsHash = flagsHashCode.ToString();
            }

            var localHash = new ScenarioSyncHash(CalculateLocalTestCaseHash(testCaseSyncContext.LocalTestCaseSource), customUpdatesHash, flagsHash);
            return localHash;
        }

        /// <summary>
        /// Writes the scenario content into the synchronizer. lastCaseChangeInfo is null when
        /// called from LinkScenario, so the second SetSourceHash argument is then true. Otherwise
        /// it depends on how the recorded source hash compares with the local one.
        /// </summary>
        private void UpdateTestCase(TestCaseSyncContext testCaseSyncContext, TestCaseSynchronizer testCaseSynchronizer, ScenarioSyncHash localHash, TestCaseSourceData localTestCaseSource, TestCaseChangeInfo lastCaseChangeInfo = null)
        {
            //update test case data

            testCaseSynchronizer.SetSourceHash(localHash, lastCaseChangeInfo?.SourceHash != localHash);

            // Automation is set only when it is enabled and the scenario's tags satisfy
            // AutomationCondition. In every other case, including a test method that cannot be
            // found, it is cleared.
            if (_settings.Configuration.Synchronization.Automation.Enabled && TagServices.DoesSatisfyCondition(testCaseSyncContext.LocalTestCase, _settings.AutomationCondition))
            {
                AutomationSettings automationSettings = _testMethodLocator.FindTestMethod(_settings, testCaseSyncContext);
                if (automationSettings != null)
                    testCaseSynchronizer.SetAutomation(automationSettings);
                else
                {
                    _tracer.TraceWarning("Configuring automated test case failed: Unable to detect test case method. Automated test cases are only supported by Azure DevOps for .NET projects.");
                    testCaseSynchronizer.ClearAutomation();
                }
            }
            else
            {
                testCaseSynchronizer.ClearAutomation();
            }

            testCaseSynchronizer.Title = _testCaseFormatter.FormatTestCaseTitle(localTestCaseSource.TitlePrefix, localTestCaseSource.Title);
            testCaseSynchronizer.SetTags(localTestCaseSource.Tags);
            testCaseSynchronizer.SetLinks(localTestCaseSource.Links);
            // Runs after SetLinks and only queues edits to the scenario file; it never changes the
            // synchronizer.
            UpdateTitlesInLinkTags(testCaseSyncContext, localTestCaseSource);
            testCaseSynchronizer.SetAttachedFiles(localTestCaseSource.AttachedFiles);

            // Steps are formatted, Then data is merged into expected results, and then empty
            // values are filled; ToList forces the lazy iterators, which modify step objects as
            // they run. Merging must come before filling, because a placeholder in an empty
            // expected result would make MergeStepDataToExpected see it as non-empty and skip the
            // merge.
            var testSteps = UseEmptyExpectedResult(MergeStepDataToExpected(localTestCaseSource.TestSteps.Select(step => _testCaseFormatter.FormatStep(step)))).ToList();
            if (localTestCaseSource.IsDataDriven)
            {
                // Inserted after the list is built, so the parameter step is never merged or given
                // placeholder values.
                AddParameterListStep(testSteps, localTestCaseSource);
            }

            testCaseSynchronizer.SetTestSteps(testSteps.ToArray());

            // Non data-driven scenarios have their parameter values cleared, so values from an
            // earlier data-driven version do not remain.
            if (localTestCaseSource.IsDataDriven)
            {
                testCaseSynchronizer.SetParameterValues(localTestCaseSource.ParamValues);
            }
            else
            {
                testCaseSynchronizer.ClearParameterValues();
            }
        }

        /// <summary>
        /// Only link tags with a configured prefix are checked. For each one whose label is missing
        /// or differs from the work item's current title, an artifact link update is queued.
        /// </summary>
        private void UpdateTitlesInLinkTags(TestCaseSyncContext testCaseSyncContext, TestCaseSourceData localTestCaseSource)
        {
            if (!_settings.Configuration.Customizations.SynchronizeLinkedArtifactTitles.Enabled)
            {
                return;
            }

            var linkTagPrefixes = _settings.Configuration.Customizations.SynchronizeLinkedArtifactTitles.LinkTagPrefixes;

            var integrationServices = testCaseSyncContext.SynchronizationContext.GetIntegrationServices();

            foreach (var linkData in localTestCaseSource.Links.Where(l => l.SourceTag != null))
            {
                // Links whose tag is not structured, has no prefix, or has a prefix outside
                // LinkTagPrefixes are left alone.
                if (linkData.SourceTag is ILocalTestCaseStructuredTag structuredSourceTag
                    && structuredSourceTag.Prefix != null && linkTagPrefixes.Contains(structuredSourceTag.Prefix))
                {
                    var workItemIdentifier = linkData.WorkItemIdentifier;
                    string title = GetWorkItemTitle(integrationServices, workItemIdentifier, testCaseSyncContext.SynchronizationContext);

                    // A link tag without a label, or whose label differs from the current title,
                    // gets an update queued for the scenario file. A null title from a failed
                    // lookup queues nothing.
                    if (title != null && (structuredSourceTag.ArtifactLabel == null ||
                        !ArtifactLabelComparer.Instance.Equals(structuredSourceTag.ArtifactLabel, title)))
                    {
                        // The old link carries the original source tag so the updater can find it;
                        // the new one carries no tag and the fetched title.
                        testCaseSyncContext.LocalTestCaseContainerUpdateActions.Add((
                            "Update linked Work Item title",
                            (updater) => updater.UpdateArtifactLink(testCaseSyncContext.LocalTestCase, new ArtifactLink(structuredSourceTag.ArtifactId, "__workItem", linkData.SourceTag), new ArtifactLink(structuredSourceTag.ArtifactId, "__workItem", null, title))));
                    }
                }
            }
        }

        /// <summary>
        /// Titles are cached on the synchronization context, so a work item shared by several
        /// scenarios is fetched once. A failed lookup is logged, returns null and is not cached, so
        /// a later call retries it.
        /// </summary>
        string GetWorkItemTitle(IIntegrationServices integrationServices, WorkItemIdentifier workItemIdentifier, ISynchronizationContext synchronizationContext)
        {
            var workItemTitleCache = synchronizationContext.AsSynchronizationContext().WorkItemTitleCache;
            if (workItemTitleCache.TryGetValue(workItemIdentifier, out var title))
            {
                return title;
            }

            try
            {
                synchronizationContext.Tracer.LogVerbose($"Retrieving Work Item title for #{workItemIdentifier}...");
                title = integrationServices.GetWorkItem(workItemIdentifier).Title;
                workItemTitleCache[workItemIdentifier] = title;
                return title;
            }
            catch (Exception ex)
            {
                synchronizationContext.Tracer.LogVerbose($"Unable to get Work Item title of #{workItemIdentifier}. Ignored.", ex);
                return null;
            }
        }

        /// <summary>
        /// Always returns true with every definition. Auto returns true only if some defined
        /// parameter is not referenced in any step title or expected result. Example: definitions
        /// "a" and "b" with steps referencing only "a" gives true, because "b" is unused. Any other
        /// option returns false with null definitions.
        /// </summary>
        private bool ShouldShowParameterListStep(List<TestStepData> testSteps, TestCaseSourceData localTestCaseSource, out IEnumerable<TestCaseParameterDefinition> parameterDefinitions)
        {
            parameterDefinitions = null;
            switch (_settings.Configuration.Synchronization.Format.ShowParameterListStep)
            {
                case Configuration.ShowParameterListStepOption.Always:
                    parameterDefinitions = localTestCaseSource.ParameterDefinitions;
                    return true;
                case Configuration.ShowParameterListStepOption.Auto:
                    var usedParameterNames =
                        testSteps

                            //note: DescriptionHtml is not parsed, only title and expected results are used
                            .SelectMany(s => new[] { s.HtmlTitle, s.HtmlExpectedResult })
                            .Select(s => s.ToParameterizedString())
                            .SelectMany(ps => ps.GetParameterNames())
                            .Distinct()
                            .ToArray();
                    // Materialized once so the Any check and the caller enumerate the same
                    // sequence.
                    parameterDefinitions = localTestCaseSource.ParameterDefinitions.ToArray();
                    return parameterDefinitions.Any(pd => !usedParameterNames.Contains(pd.ParameterName));

                default:
                    return false;
            }
        }

        private void AddParameterListStep(List<TestStepData> testSteps, TestCaseSourceData localTestCaseSource)
        {
            if (ShouldShowParameterListStep(testSteps, localTestCaseSource, out var parameterDefinitions))
            {
                // Index 0 puts the parameter list step before all scenario steps.
                testSteps.Insert(0, _testCaseFormatter.FormatParameterListStep(parameterDefinitions.ToArray()));
            }
        }

        /// <summary>
        /// The state is changed only on a dirty synchronizer with a non-empty target state and a
        /// satisfied StateCondition. Custom field updates run whenever they are enabled, while
        /// on-change links also require changedWithoutFlags.
        /// </summary>
        private void UpdateAdditionalFields(TestCaseSyncContext testCaseSyncContext, bool changedWithoutFlags = true)
        {
            var testCaseSynchronizer = testCaseSyncContext.TestCaseSynchronizer;

            if (testCaseSynchronizer.IsDirty && !string.IsNullOrEmpty(_settings.Configuration.Synchronization.State.SetValueOnChangeTo)
                && TagServices.DoesSatisfyCondition(testCaseSyncContext.LocalTestCase, _settings.StateCondition))
            {
                testCaseSynchronizer.State = _settings.Configuration.Synchronization.State.SetValueOnChangeTo;
            }

            if (_settings.Configuration.Customizations.CustomFieldUpdates.Enabled)
            {
                UpdateCustomFields(_settings.Configuration.Customizations.CustomFieldUpdates.Updates, testCaseSynchronizer, testCaseSyncContext);
            }

            if (_settings.Configuration.Customizations.LinkOnChange.Enabled && changedWithoutFlags)
            {
                CreateOnChangeLinks(_settings.Configuration.Customizations.LinkOnChange.Links, testCaseSynchronizer, testCaseSyncContext);
            }

        }

        /// <summary>
        /// Errors that EventTracker.IsNormalError accepts are wrapped in a BelroDorException with
        /// the original as inner exception; any other exception passes through unwrapped. The id is
        /// read after Save so LinkScenario gets the id of the saved test case.
        /// </summary>
        private TestCaseIdentifier SaveTestCase(TestCaseSynchronizer testCaseSynchronizer)
        {
            try
            {
                //push TC to TFS
                testCaseSynchronizer.Save();
                return testCaseSynchronizer.Id;
            }
            catch (Exception ex) when (EventTracker.IsNormalError(ex))
            {
                throw new BelroDorException("Unable to save test case work item.", ex);
            }
        }

        /// <summary>
        /// Runs after the main save and saves again with its own comment, so the reset state is
        /// stored as a separate revision.
        /// </summary>
        private void OnTestCaseSaved(TestCaseSyncContext testCaseSyncContext)
        {
            if (_settings.Configuration.Customizations.ResetTestCaseState.Enabled &&
                TagServices.DoesSatisfyCondition(testCaseSyncContext.LocalTestCase, _settings.ResetStateCondition))
            {

                var resetState = _settings.Configuration.Customizations.ResetTestCaseState.State;
                _tracer.LogVerbose("Resetting Test Case state to '" + resetState + "'");
                testCaseSyncContext.TestCaseSynchronizer.State = resetState;
                testCaseSyncContext.TestCaseSynchronizer.Save("Updated by BelroDor 'Reset Test Case state customization'");
            }
        }

        /// <summary>
        /// Fills empty step titles and expected results with the configured values, changing the
        /// step objects in place. When neither value is configured, steps pass through unchanged.
        /// </summary>
        private IEnumerable<TestStepData> UseEmptyExpectedResult(IEnumerable<TestStepData> source)
        {
            bool hasEmptyExpectedResultValue = !string.IsNullOrWhiteSpace(_settings.Configuration.Synchronization.Format.EmptyExpectedResultValue);
            bool hasEmptyActionValue = !string.IsNullOrWhiteSpace(_settings.Configuration.Synchronization.Format.EmptyActionValue);

            if (!hasEmptyExpectedResultValue && !hasEmptyActionValue)
            {
                foreach (var step in source)
                {
                    yield return step;
                }

                yield break;
            }

            foreach (var step in source)
            {
                if (step.HtmlExpectedResult.IsEmpty & hasEmptyExpectedResultValue)
                {
                    step.HtmlExpectedResult = new HtmlString(_settings.Configuration.Synchronization.Format.EmptyExpectedResultValue);
                }
                if (step.HtmlTitle.IsEmpty & hasEmptyActionValue)
                {
                    step.HtmlTitle = new HtmlString(_settings.Configuration.Synchronization.Format.EmptyActionValue);
                }
                yield return step;
            }
        }

        /// <summary>
        /// Holds one step back. When a step has an expected result and the held step has none, the
        /// expected result moves to the held step and the current step is dropped. Example: [A
        /// (empty), B (expected "x"), C (expected "y")] yields [A with "x", C]. B merges into A; A
        /// is then not empty, so A is yielded and C is held.
        /// </summary>
        private IEnumerable<TestStepData> MergeStepDataToExpected(IEnumerable<TestStepData> source)
        {
            if (!_settings.UseExpectedResultForThenSteps)
            {
                foreach (var step in source)
                {
                    yield return step;
                }

                yield break;
            }

            TestStepData previousStep = null;
            foreach (var step in source)
            {
                if (step.HtmlExpectedResult.ContainsValue && previousStep != null && previousStep.HtmlExpectedResult.IsEmpty)
                {
                    previousStep.HtmlExpectedResult = step.HtmlExpectedResult;
                }
                else
                {
                    if (previousStep != null)
                    {
                        yield return previousStep;
                    }
                    previousStep = step;
                }
            }

            // The last held step is emitted here, since the loop only yields a step when a later
            // one replaces it.
            if (previousStep != null)
            {
                yield return previousStep;
            }
        }
    }
}
