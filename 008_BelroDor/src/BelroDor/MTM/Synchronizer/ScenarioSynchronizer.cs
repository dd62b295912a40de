/*
 * Synchronizes Gherkin scenarios with server test cases in either direction, one scenario per
 * call. For each scenario it applies the tag filter, opens the test case named by an id tag or
 * creates one, builds local source data from the background and scenario steps, and parses remote
 * source data back from the test case. Hashes of both, checked against the test case's last change
 * info, pick a ScenarioSyncAction. The action either rewrites the feature file through the updater
 * or pushes local data to the test case and saves it. A shared optional static suite collects the
 * test cases as they are synchronized and is only persisted when SaveTestSuite is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gherkin.Ast;
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Interfaces.TagExpressions;
using BelroDor.MTM.Interfaces.TfsIntegration;
using BelroDor.AzureDevOps.Utils;
using TechTalk.SpecFlow.Parser;
using TestCaseStepEscaping = BelroDor.MTM.TfsIntegration.TestCaseStepEscaping;
using ScenarioDefinition = Gherkin.Ast.StepsContainer;

namespace BelroDor.MTM.Synchronizer
{
    /// <summary>
    /// One instance serves a whole run: the suite synchronizer built in the constructor is shared
    /// by every scenario synchronized through it.
    /// </summary>
    public class ScenarioSynchronizer
    {
        private readonly ITestMethodLocator testMethodLocator;
        private readonly ITestCaseManager testCaseManager;
        private readonly SyncSettings settings;
        private readonly TestStepTitleFormatter testStepTitleFormatter;
        /// <summary>
        /// Null when settings.TestSuite is null; every suite call below is guarded by a null check
        /// or the ?. operator.
        /// </summary>
        private readonly IStaticTestSuiteSynchronizer testSuiteSynchronizer;

        public ScenarioSynchronizer(ITestMethodLocator testMethodLocator, ITestCaseManager testCaseManager, SyncSettings settings)
        {
            this.testMethodLocator = testMethodLocator;
            this.testCaseManager = testCaseManager;
            this.settings = settings;
            // Built once, so every step is formatted with the same expected-result and data-table
            // modes.
            testStepTitleFormatter = new TestStepTitleFormatter(settings.UseExpectedResultForThenSteps, settings.SynchronizeDataTableAsPlainText);

            if (settings.TestSuite != null)
            {
                int testSuiteId;
                // A value like "#42" opens suite 42 by id; any other value, including "#abc" whose
                // tail fails to parse, is treated as a suite name that is looked up and created if
                // no suite has that name.
                testSuiteSynchronizer = settings.TestSuite.StartsWith("#") && int.TryParse(settings.TestSuite.Substring(1), out testSuiteId)
                    ? testCaseManager.OpenStaticTestSuite(testSuiteId)
                    : (testCaseManager.FindStaticTestSuite(settings.TestSuite) ?? testCaseManager.CreateStaticTestSuite(settings.TestSuite));
            }
        }

        /// <summary>
        /// Returns the synchronizer cached on the context if one exists; otherwise opens the test
        /// case from the id tag, or creates a new one when there is no tag or opening fails.
        /// </summary>
        private ITestCaseSynchronizer CreateOrOpenTestCaseSynchronizer(ScenarioDefinitionContext scenaroiDefinitionContext, IFeatureFileUpdater updater)
        {
            if (scenaroiDefinitionContext.TestCaseSynchronizer != null)
            {
                return scenaroiDefinitionContext.TestCaseSynchronizer;
            }

            // A branch-prefixed id tag wins over the plain test case tag when both are present.
            int? testCaseId = FindTestCaseIdFromTags(scenaroiDefinitionContext.ScenarioDefinition.Tags());
            ITestCaseSynchronizer testCaseSynchronizer = null;
            if (testCaseId.HasValue)
            {
                try
                {
                    testCaseSynchronizer = testCaseManager.Open(testCaseId.Value);
                }
                catch (Exception ex)
                {
                    // The failure is only logged; control falls through to Create, so the scenario
                    // gets a new test case.
                    settings.OutputWriter.WriteLine("Warning: Unable to find existing test case #{0}: {1}", testCaseId, ex.Message);
                }
            }
            if (testCaseSynchronizer == null)
            {
                testCaseSynchronizer = testCaseManager.Create();
            }
            return testCaseSynchronizer;
        }

        /// <summary>
        /// Returns the action taken: Skip, UseRemote, BuildServerModeSkip, UseLocal,
        /// UpdateAutomation, a conflict choice, or Retry after a lock error and Fail after any
        /// other save error.
        /// </summary>
        public ScenarioSyncAction SynchronizeScenarioDefinition(ScenarioDefinitionContext scenaroiDefinitionContext, IFeatureFileUpdater updater)
        {
            // The filter defaults to true, so an empty filter lets every scenario through.
            if (!settings.TagFilter.EvaluateWithDefault(scenaroiDefinitionContext.Tags, true))
            {
                settings.OutputWriter.WriteLine("Skipping scenario '{0}' because of tag filter...", scenaroiDefinitionContext.ScenarioDefinition.Name);

                if (testSuiteSynchronizer != null)
                {
                    int? testCaseId = FindTestCaseIdFromTags(scenaroiDefinitionContext.ScenarioDefinition.Tags());
                    // A filtered scenario that is already linked is still kept in the suite; the
                    // message is printed only when DoNotRemoveTestCase reports true.
                    if (testCaseId.HasValue && testSuiteSynchronizer.DoNotRemoveTestCase(testCaseId.Value))
                    {
                        settings.OutputWriter.WriteLine("  keeping it in the test suite (as test case #{0}).", testCaseId);
                    }
                }
                return ScenarioSyncAction.Skip;
            }

            // find target test case and collect all required data from it
            var testCaseSynchronizer = CreateOrOpenTestCaseSynchronizer(scenaroiDefinitionContext, updater);
            // Cached on the context, so a later call with the same context reuses this
            // synchronizer instead of opening the test case again.
            scenaroiDefinitionContext.TestCaseSynchronizer = testCaseSynchronizer;

            var localTestCaseSource = GetLocalTestCaseSource(scenaroiDefinitionContext);
            // Local and remote hashes are compared with each other and with the hash stored at the
            // last change.
            var localHash = localTestCaseSource.CalculateHash();

            var remoteTestCaseSource = GetRemoteTestCaseSource(scenaroiDefinitionContext, testCaseSynchronizer);
            // The remote source is null for a new test case, so remoteHash is then null and never
            // equals a local hash.
            var remoteHash = remoteTestCaseSource?.CalculateHash();

            // Change history drives DecideAction: who made the last change and the source hash
            // recorded with it.
            var lastCaseChangeInfo = testCaseSynchronizer.GetLastChangeInfo();

            // decide how to synchronize
            var scenarioSyncAction = DecideAction(localTestCaseSource, localHash, remoteTestCaseSource, remoteHash, lastCaseChangeInfo, testCaseSynchronizer);

            // perform synchronization
            switch (scenarioSyncAction)
            {
                // Nothing is written to the test case; an existing one is still kept in the suite.
                case ScenarioSyncAction.Skip:
                    settings.OutputWriter.WriteLine("Skipping scenario...");
                    HandleSkippedScenario(testCaseSynchronizer);
                    break;

                case ScenarioSyncAction.UseRemote:
                    // Build server mode never writes to the feature file; goto reuses the
                    // BuildServerModeSkip branch.
                    if (settings.BuildServerMode)
                    {
                        goto case ScenarioSyncAction.BuildServerModeSkip;
                    }

                    settings.OutputWriter.WriteLine("Updating scenario in feature file... The scenario has to be re-synchronized for the proper synchonization of the automation.");
                    // The scenario text is only rewritten when title or steps differ; examples are
                    // compared separately below.
                    if (!remoteTestCaseSource.EqualsWithoutParamValues(localTestCaseSource))
                    {
                        // Prefixed (background) steps stand in the feature's background, not in the scenario.
                        remoteTestCaseSource.TestSteps.RemoveAll(step => step.Prefix != null);
                        // The new text starts with the id tag, e.g. prefix "tc:" and Id 42 give
                        // "@tc:42", so the scenario stays linked.
                        updater.ReplaceScenarioWithoutExamples(scenaroiDefinitionContext.ScenarioDefinition,
                                    string.Format("@{0}{1}", settings.TestCaseTagPrefix, testCaseSynchronizer.Id) + Environment.NewLine +
                            remoteTestCaseSource.GetScenarioText(includeExamples: false));
                    }
                    // Example rows are compared in order, each pair as dictionaries, and replaced
                    // only when a row differs.
                    if (!remoteTestCaseSource.ParamValues.SequenceEqual(localTestCaseSource.ParamValues, DictionaryEquivalenceComparer<string, string>.Instance))
                    {
                        updater.ReplaceExamples(scenaroiDefinitionContext.ScenarioDefinition, remoteTestCaseSource.ParamValues, remoteTestCaseSource.GetScenarioOutlineExamplesText());
                    }

                    // On UseRemote the test case itself is not saved; it is only added to the
                    // suite if it exists.
                    HandleSkippedScenario(testCaseSynchronizer);
                    break;

                case ScenarioSyncAction.BuildServerModeSkip:
                    settings.OutputWriter.WriteLine("Scenario '{0}' needs to be updated in the local feature file, but '--buildServerMode' was specified -- skipping", scenaroiDefinitionContext.ScenarioDefinition.Name);
                    HandleSkippedScenario(testCaseSynchronizer);
                    break;

                // UseLocal and UpdateAutomation both save the test case; UpdateAutomation changes
                // content only if the synchronizer is already dirty.
                case ScenarioSyncAction.UseLocal:
                case ScenarioSyncAction.UpdateAutomation:
                default:
                    // when UseLocal, there are two cases to differentiate

                    // 1. if explicit link creation is required (e.g. branch tags are used to create branches), we have to create a new test case instead of using the existing one
                    if (settings.BranchTagPrefix != null && !testCaseSynchronizer.IsNew && scenarioSyncAction == ScenarioSyncAction.UseLocal)
                    {
                        // With branch tags in use, an existing test case without a branch id tag
                        // is left as it is, and a new one is created for this branch. The new id
                        // is then written back under the branch prefix further down.
                        if (!ContainsPrefixedIdTag(scenaroiDefinitionContext.ScenarioDefinition.Tags(), settings.BranchTagPrefix))
                        { 
                            testCaseSynchronizer = testCaseManager.Create();
                            scenaroiDefinitionContext.TestCaseSynchronizer = testCaseSynchronizer;
                        }
                    }

                    // 2. otherwise simply update the local data with the test case

                    testCaseSynchronizer.SetSourceHash(localHash);

                    // SkipAutomationForTags defaults to false, so an empty expression skips
                    // nothing.
                    if (settings.SetAutomation && !IsTaggedWithAny(scenaroiDefinitionContext, settings.SkipAutomationForTags))
                    {
                        var testMethod = testMethodLocator.FindTestMethod(settings, scenaroiDefinitionContext);
                        if (testMethod != null)
                        {
                            testCaseSynchronizer.SetUnitTestImplementation(testMethod.TestMethodName, testMethod.AssemblyFileName);
                        }
                    }

                    // For UpdateAutomation the content is also rewritten when the earlier setters
                    // left the synchronizer dirty, so the saved revision carries matching steps.
                    if (scenarioSyncAction == ScenarioSyncAction.UseLocal || testCaseSynchronizer.IsDirty)
                    {
                        testCaseSynchronizer.Title = localTestCaseSource.Title;
                        testCaseSynchronizer.SetTags(localTestCaseSource.Tags);
                        testCaseSynchronizer.SetLinks(localTestCaseSource.Links);
                        // Steps are formatted, then merged so that an expected result can join the
                        // preceding action step.
                        testCaseSynchronizer.SetActions(MergeStepDataToExpected(localTestCaseSource.TestSteps.Select(step => testStepTitleFormatter.FormatStep(step))).ToArray());

                        if (scenaroiDefinitionContext.IsScenarioOutline)
                        {
                            testCaseSynchronizer.SetParameterValues(localTestCaseSource.ParamValues);
                        }
                    }

                    // Area and iteration paths are applied only to new test cases; existing ones
                    // keep theirs.
                    if (testCaseSynchronizer.IsNew && settings.AreaPathForCreate != null)
                    {
                        testCaseSynchronizer.AreaPath = settings.AreaPathForCreate;
                    }
                    if (testCaseSynchronizer.IsNew && settings.IterationPathForCreate != null)
                    {
                        testCaseSynchronizer.IterationPath = settings.IterationPathForCreate;
                    }
                    // The state changes only when local content was pushed and something actually
                    // changed.
                    if (settings.ModifiedTestCaseState != null && scenarioSyncAction == ScenarioSyncAction.UseLocal && testCaseSynchronizer.IsDirty)
                    {
                        testCaseSynchronizer.State = settings.ModifiedTestCaseState;
                    }

                    // Captured before Save so the messages below describe the test case as it was
                    // before saving.
                    bool createdTestCase = testCaseSynchronizer.IsNew;
                    bool dirtyTestCase = testCaseSynchronizer.IsDirty;
                    try
                    {
                        testCaseSynchronizer.Save();
                    }
                    catch (TestCaseAlreadyUpdatedOnServerException ex)
                    {
                        // A lock conflict turns into Retry, so the scenario can be synchronized
                        // again.
                        settings.OutputWriter.WriteLine("Lock error: test case #{0} has been updated dusing the synchronization process. -- retrying...", testCaseSynchronizer.Id);
                        if (settings.Verbose)
                        {
                            settings.OutputWriter.WriteLine("  server error: ");
                            settings.OutputWriter.Write(ConsoleUtils.GetErrorMessageChain(ex.InnerException));
                        }
                        scenarioSyncAction = ScenarioSyncAction.Retry;
                        // break leaves the switch, skipping the suite add and the tag update
                        // below.
                        break;
                    }
                    catch (Exception ex)
                    {
                        settings.OutputWriter.WriteLine("Error: The scenario {0} cannot be synchronized: {1}. -- skipping...", scenaroiDefinitionContext.ScenarioDefinition.Name, ex.InnerException?.Message ?? ex.Message);
                        settings.OutputWriter.WriteLine("  error details: ");
                        settings.OutputWriter.Write(ConsoleUtils.GetErrorMessageChain(ex));
                        scenarioSyncAction = ScenarioSyncAction.Fail;
                        break;
                    }

                    // Reached only after a successful save.
                    testSuiteSynchronizer?.AddTestCase(testCaseSynchronizer);

                    if (createdTestCase)
                    {
                        var tagPrefix = settings.BranchTagPrefix ?? settings.TestCaseTagPrefix;
                        // Replaces the bare placeholder tag with the id, e.g. "@tc:" becomes
                        // "@tc:42" for test case 42.
                        updater.ReplaceTag(scenaroiDefinitionContext.ScenarioDefinition, string.Format("@{0}{1}", tagPrefix, testCaseSynchronizer.Id), string.Format("@{0}", tagPrefix));
                        settings.OutputWriter.WriteLine("{0} linked to test case #{1}", scenaroiDefinitionContext.ScenarioDefinition.Name, testCaseSynchronizer.Id);
                    }
                    else if (!dirtyTestCase)
                    {
                        settings.OutputWriter.WriteLine("test case #{0} is up-to-date with scenario {1}", testCaseSynchronizer.Id, scenaroiDefinitionContext.ScenarioDefinition.Name);
                    }
                    else
                    {
                        settings.OutputWriter.WriteLine("test case #{0} updated from scenario {1}", testCaseSynchronizer.Id, scenaroiDefinitionContext.ScenarioDefinition.Name);
                    }
                    break;
            }

            return scenarioSyncAction;
        }

        /// <summary>
        /// When expected results are used, an expected-result step is folded into the step before
        /// it if that step has none. Example: A (no expected), B (expected x), C (expected y)
        /// yields A with x, then C alone. The earlier step object is modified in place; with the
        /// setting off, steps pass through unchanged.
        /// </summary>
        private IEnumerable<TestStepData> MergeStepDataToExpected(IEnumerable<TestStepData> source)
        {
            if (!settings.UseExpectedResultForThenSteps)
            {
                foreach (var step in source)
                    yield return step;
                yield break;
            }

            TestStepData lastStep = null;
            foreach (var step in source)
            {
                if (step.HtmlExpectedResult != null && lastStep != null && lastStep.HtmlExpectedResult == null)
                {
                    lastStep.HtmlExpectedResult = step.HtmlExpectedResult;
                }
                else
                {
                    if (lastStep != null)
                    {
                        yield return lastStep;
                    }
                    lastStep = step;
                }
            }
            if (lastStep != null)
            {
                yield return lastStep;
            }
        }

        /// <summary>
        /// A new test case has not been saved, so it is never added to the suite.
        /// </summary>
        private void HandleSkippedScenario(ITestCaseSynchronizer testCaseSynchronizer)
        {
            // even if scenario was not updated, if we did NOT REJECT it, include it in the test suite
            if (!testCaseSynchronizer.IsNew)
            {
                testSuiteSynchronizer?.AddTestCase(testCaseSynchronizer);
            }
        }

        /// <summary>
        /// Picks an action from the two hashes and the last change: push local, pull remote, update
        /// only automation, or ask the user on conflict.
        /// </summary>
        private ScenarioSyncAction DecideAction(TestCaseSourceData localTestCaseSource, string localHash, TestCaseSourceData remoteTestCaseSource, string remoteHash, TestCaseChangeInfo lastCaseChangeInfo, ITestCaseSynchronizer testCaseSynchronizer)
        {
            // Build server mode does not create new test cases.
            if (testCaseSynchronizer.IsNew && settings.BuildServerMode)
            {
                settings.OutputWriter.WriteLine("Scenario '{0}' is not linked yet, but '--buildServerMode' was specified - skipping", localTestCaseSource.Title);
                return ScenarioSyncAction.BuildServerModeSkip;
            }

            // The two flags exclude each other, and both are false when there is no change info.
            bool automaticUpdateInRemote = lastCaseChangeInfo != null && !lastCaseChangeInfo.LastChangedByBelroDor;
            bool automaticUpdateInLocal = lastCaseChangeInfo != null && lastCaseChangeInfo.LastChangedByBelroDor;

            // The local scenario is unchanged since this tool last wrote the test case. Force
            // level 2 always pushes, level 1 pushes only when the remote hash differs, and level 0
            // updates only the automation.
            if (automaticUpdateInLocal && localHash == lastCaseChangeInfo.SourceHash)
            {
                if (settings.ForceSynchonizationLevel >= 2 || (settings.ForceSynchonizationLevel == 1 && localHash != remoteHash))
                {
                    return ScenarioSyncAction.UseLocal;
                }
                else
                {
                    return ScenarioSyncAction.UpdateAutomation;
                }
            }

            // Revert case: the last change was made by this tool with a different hash, but the
            // local hash equals the change before it, which someone else made.
            if (automaticUpdateInLocal && localHash != lastCaseChangeInfo.SourceHash && lastCaseChangeInfo.PreviousChange != null && lastCaseChangeInfo.PreviousChange.SourceHash == localHash && !lastCaseChangeInfo.PreviousChange.LastChangedByBelroDor)
            {
                settings.OutputWriter.WriteLine("IMPORTANT: local scenario has been reverted to an earlier version of the test case #{0}.", testCaseSynchronizer.Id);
                settings.OutputWriter.WriteLine("  This might be caused because the previous back sync result was not checked in to the source control.");
                settings.OutputWriter.WriteLine("  Choosing 'Remote' (recommended) re-loads the change to the local workspace so it can be checked in.");
                settings.OutputWriter.WriteLine("  Choosing 'Local' discards the earlier server change and resets the test case to an earlier state.");
                settings.OutputWriter.WriteLine();

                settings.OutputWriter.WriteLine("***** LOCAL: (hash: {0})", localHash);
                settings.OutputWriter.WriteLine(localTestCaseSource);
                settings.OutputWriter.WriteLine();

                settings.OutputWriter.WriteLine("***** REMOTE: (hash: {0})", remoteHash);
                settings.OutputWriter.WriteLine(remoteTestCaseSource);

                return settings.BuildServerMode ? ScenarioSyncAction.BuildServerModeSkip : ResolveConflict();
            }

            // With back sync on and a change made outside this tool, the stored hash shows which
            // side moved.
            if (settings.BackSync && automaticUpdateInRemote)
            {
                // The stored hash still matches the remote content, so the outside change did not
                // touch the steps.
                if (lastCaseChangeInfo.SourceHash == remoteHash)
                {
                    settings.OutputWriter.WriteLine("test case #{0} has been changed, but changes were not related to the source scenario -- continuing with normal update", testCaseSynchronizer.Id);
                    return ScenarioSyncAction.UseLocal;
                }
                // Local still matches the last synchronized state, so only the remote side
                // changed.
                if (lastCaseChangeInfo.SourceHash == localHash)
                {
                    settings.OutputWriter.WriteLine("test case #{0} has been updated in TFS/MTM -- updating feature file", testCaseSynchronizer.Id);
                    return ScenarioSyncAction.UseRemote;
                }
                // Both sides changed to the same content.
                if (remoteHash == localHash)
                {
                    settings.OutputWriter.WriteLine("test case #{0} has been updated both in TFS/MTM and in the feature file to the same value -- continuing with normal update", testCaseSynchronizer.Id);
                    return ScenarioSyncAction.UpdateAutomation;
                }

                settings.OutputWriter.WriteLine("test case #{0} has been updated both in TFS/MTM and in the feature file -- see versions", testCaseSynchronizer.Id);

                settings.OutputWriter.WriteLine("***** LOCAL: (hash: {0})", localHash);
                settings.OutputWriter.WriteLine(localTestCaseSource);
                settings.OutputWriter.WriteLine();

                settings.OutputWriter.WriteLine("***** REMOTE: (hash: {0})", remoteHash);
                settings.OutputWriter.WriteLine(remoteTestCaseSource);

                return settings.BuildServerMode ? ScenarioSyncAction.BuildServerModeSkip : ResolveConflict();
            }

            // Default, also for new test cases and when back sync is off.
            return ScenarioSyncAction.UseLocal;
        }

        /// <summary>
        /// Null for new test cases, which have no server content to parse.
        /// </summary>
        private static TestCaseSourceData GetRemoteTestCaseSource(ScenarioDefinitionContext scenaroiDefinitionContext, ITestCaseSynchronizer testCaseSynchronizer)
        {
            if (testCaseSynchronizer.IsNew)
                return null;

            // The keyword parser uses the scenario's Gherkin dialect, so localized step keywords
            // are recognized.
            return testCaseSynchronizer.ParseSourceData(new KeywordParser(scenaroiDefinitionContext.GherkinDialect));
        }

        /// <summary>
        /// Builds what the scenario should look like as a test case: title, plain tags, work item
        /// links, steps and example values.
        /// </summary>
        private TestCaseSourceData GetLocalTestCaseSource(ScenarioDefinitionContext scenaroiDefinitionContext)
        {
            var testCaseData = new TestCaseSourceData();
            // e.g. keyword "Scenario Outline" and name "Login" give "Scenario Outline: Login".
            testCaseData.Title = string.Format("{0}: {1}", scenaroiDefinitionContext.ScenarioDefinition.Keyword, scenaroiDefinitionContext.ScenarioDefinition.Name);
            // Id and link tags are not copied as plain tags; a link prefix "story" filters
            // "story:" tags.
            var ignoredPrefixes = new[] { "tc:", "tfs:", settings.BranchTagPrefix }.Where(p => p != null).Concat(settings.WorkItemLinkPrefixes.Select(p => p.Prefix + ":"));
            testCaseData.Tags =
                    scenaroiDefinitionContext.Tags.Select(t => t.Name.TrimStart('@'))
                    .Where(t => !ignoredPrefixes.Any(t.StartsWith))
                    .ToArray();
            // Each tag matching a link prefix with an integer id, such as "@story:123", becomes a
            // link to work item 123.
            testCaseData.Links =
               settings.WorkItemLinkPrefixes
                    .SelectMany(p =>
                        scenaroiDefinitionContext.Tags
                            .Select(t => ParserIdFromTag(t, p))
                            .Where(id => id != null))
                    .ToArray();

            if (scenaroiDefinitionContext.Feature.Background != null)
            {
                // Background steps come first; with PrefixBackgroundSteps they carry the
                // background keyword as a prefix, which UseRemote relies on to drop them again.
                testCaseData.TestSteps.AddRange(scenaroiDefinitionContext.Feature.Background
                    .Steps.Select(step => SynchronizeStep(step, settings.PrefixBackgroundSteps ? $"{scenaroiDefinitionContext.Feature.Background.Keyword}: " : null)));
            }
            testCaseData.TestSteps.AddRange(scenaroiDefinitionContext.ScenarioDefinition
                .Steps.Select(step => SynchronizeStep(step)));

            if (scenaroiDefinitionContext.IsScenarioOutline)
            {
                testCaseData.ParamValues = GetParamValues(scenaroiDefinitionContext);
            }
            return testCaseData;
        }

        private LinkData ParserIdFromTag(Tag tag, WorkItemLinkSpecification linkSpec)
        {
            var tagText = tag.Name.TrimStart('@');
            var prefix = linkSpec.Prefix + ":";
            if (!tagText.StartsWith(prefix))
                return null;

            int id;
            if (!int.TryParse(tagText.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                return null;

            return new LinkData { WorkItemId = id, Type = linkSpec.Type };
        }

        /// <summary>
        /// Asks until the answer is L, R or S, trimmed and in any case; end of input counts as S.
        /// </summary>
        private ScenarioSyncAction ResolveConflict()
        {
            settings.OutputWriter.WriteLine();
            ScenarioSyncAction result;
            do
            {
                settings.OutputWriter.Write("Which version would you like to use? (L - Local, R - Remote, S - Skip) ");
                // Console.ReadLine returns null at end of input, and the ?? turns that into "S",
                // so the loop cannot spin forever.
                switch ((Console.ReadLine() ?? "S").Trim().ToUpperInvariant())
                {
                    case "L":
                        result = ScenarioSyncAction.UseLocal;
                        break;

                    case "R":
                        result = ScenarioSyncAction.UseRemote;
                        break;

                    case "S":
                        result = ScenarioSyncAction.Skip;
                        break;

                    default:
                        result = ScenarioSyncAction.Unknown;
                        break;
                }
            }
            while (result == ScenarioSyncAction.Unknown);

            return result;
        }

        /// <summary>
        /// Call after all scenarios are synchronized; test cases added during synchronization are
        /// persisted only here.
        /// </summary>
        public void SaveTestSuite()
        {
            if (testSuiteSynchronizer != null)
            {
                testSuiteSynchronizer.Save();
            }
        }

        /// <summary>
        /// Defaults to false, so an empty expression matches no scenario.
        /// </summary>
        private static bool IsTaggedWithAny(ScenarioDefinitionContext scenaroiDefinitionContext, ITagExpression tagExpression)
        {
            return tagExpression.EvaluateWithDefault(scenaroiDefinitionContext.Tags, false);
        }

        /// <summary>
        /// Copies keyword, text and any argument of one step; Then-block steps are marked as
        /// expected results.
        /// </summary>
        private TestStepSourceData SynchronizeStep(Step step, string prefix = null)
        {
            var testStep = new TestStepSourceData
            {
                Prefix = prefix,
                Keyword = step.Keyword,
                Text = step.Text,
            };
            {
                testStep.IsExpectedResult = step is SpecFlowStep && ((SpecFlowStep)step).ScenarioBlock == ScenarioBlock.Then;
            }
            {
                if (step.Argument is DataTable table)
                {
                    // Every row in the table's Rows is copied, each as an array of cell values.
                    testStep.TableArgument = table.Rows.Select(r => r.Cells.Select(c => c.Value).ToArray()).ToArray();
                }
            }
            {
                if (step.Argument is DocString docString)
                {
                    testStep.DocStringArgument = docString.Content;
                }
            }
            return testStep;
        }

        /// <summary>
        /// One dictionary per example body row across all Examples blocks, keyed by escaped header
        /// names. e.g. header |user|pwd| and row |a|1| give {user: a, pwd: 1}.
        /// </summary>
        private static IDictionary<string, string>[] GetParamValues(ScenarioDefinitionContext scenaroiDefinitionContext)
        {
            return scenaroiDefinitionContext.ScenarioOutline.Examples
                .SelectMany(
                example => example.TableBody,
                (example, exampleRow) => example.TableHeader.Cells.Zip(exampleRow.Cells, (h, v) => new { Key = h.Value, Value = v.Value })
                    .ToDictionary(p => TestCaseStepEscaping.EscapeParameterName(p.Key), p => p.Value))
                .ToArray();
        }

        /// <summary>
        /// Branch id tags take precedence; the plain test case prefix is the fallback.
        /// </summary>
        private int? FindTestCaseIdFromTags(IEnumerable<Tag> tags)
        {
            if (settings.BranchTagPrefix != null)
            {
                var tagTestCaseId = Utils.FindTestCaseIdFromTags(settings.BranchTagPrefix, tags);
                if (tagTestCaseId != null)
                    return tagTestCaseId;
            }
            return Utils.FindTestCaseIdFromTags(settings.TestCaseTagPrefix, tags);
        }

        private bool ContainsPrefixedIdTag(IEnumerable<Tag> tags, string tagPrefix)
        {
            var tagTestCaseId = Utils.FindTestCaseIdFromTags(tagPrefix, tags);
            return tagTestCaseId != null;
        }
    }
}
