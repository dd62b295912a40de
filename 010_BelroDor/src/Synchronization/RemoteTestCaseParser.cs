/*
 * Turns a work item fetched from the test case management side into ArtifactSyncData for
 * comparison with the local artifact. ParseSourceData reads parameter rows, filters ignored tags
 * and maps the rest from remote to local form, and copies links and attachments. It then parses
 * the title and each non-ignored step through the injected ITestCaseParser, using the caller's
 * keyword parser. The two virtual getters let derived classes supply parameter values and steps
 * differently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Analyzing;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;

namespace BelroDor.Synchronization
{
    public class RemoteTestCaseParser : IRemoteTestCaseParser
    {
        private readonly BelroDorSettings _settings;
        private readonly ITestCaseParser _testCaseParser;

        public RemoteTestCaseParser(BelroDorSettings settings, ITestCaseParser testCaseParser)
        {
            _settings = settings;
            _testCaseParser = testCaseParser;
        }

        public ArtifactSyncData ParseSourceData(ManagedWorkItem managedWorkItem, IKeywordParser keywordParser)
        {
            var testCaseDataValues = GetTestCaseParameterValues(managedWorkItem);
            var unfilteredTags = FilterIgnoredTestCaseTags(ManagedWorkItemSynchronizer.GetTags(managedWorkItem));
            var remoteTags = HandleServerToLocalTagTransformation(unfilteredTags);

            var syncData = new ArtifactSyncData()
            {
                Tags = remoteTags.ToArray(),
                ParamValues = testCaseDataValues,
                Links = ManagedWorkItemSynchronizer.GetLinks(managedWorkItem),
                AttachedFiles = ManagedWorkItemSynchronizer.GetAttachedFiles(managedWorkItem)
            };

            string titlePrefix;
            // ParseTitle receives syncData.IsDataDriven, so the sync data must already be built;
            // the title prefix comes back through the out parameter and is stored next to the
            // title.
            syncData.Title = _testCaseParser.ParseTitle(managedWorkItem.Title, syncData.IsDataDriven, keywordParser, out titlePrefix);
            syncData.TitlePrefix = titlePrefix;

            TestStepData[] allTestSteps = GetTestSteps(managedWorkItem, out var allStepsCount);
            // The base getter returns every step, so the counts match there; an override that
            // drops steps marks the result invalid, but the steps it returns are still parsed.
            if (allTestSteps.Length != allStepsCount)
            {
                syncData.IsInvalid = true;
            }
            // One source step can parse into several steps or into null; SelectMany flattens them
            // and nulls are discarded.
            var steps = FilterIgnoredSteps(allTestSteps)
                    .SelectMany(ts => _testCaseParser.ParseStep(ts, keywordParser))
                    .Where(s => s != null);
            syncData.TestSteps.AddRange(steps);

            return syncData;
        }

        protected virtual TestCaseDataRow[] GetTestCaseParameterValues(ManagedWorkItem testCase)
        {
            // A work item without parameters yields an empty array rather than null.
            return testCase.TestCaseParameters ?? Array.Empty<TestCaseDataRow>();
        }

        protected virtual TestStepData[] GetTestSteps(ManagedWorkItem testCase, out int allStepsCount)
        {
            var testCaseSteps = testCase.TestCaseSteps ?? Array.Empty<TestStepData>();
            allStepsCount = testCaseSteps.Length;
            return testCaseSteps.ToArray();
        }

        private IEnumerable<TestStepData> FilterIgnoredSteps(IEnumerable<TestStepData> testSteps)
        {
            return ManagedWorkItemSynchronizer.FilterIgnoredSteps(this._settings, testSteps, out _);
        }

        private IEnumerable<string> FilterIgnoredTestCaseTags(string[] tags)
        {
            if (_settings.IgnoredTestCaseTags == null)
            {
                return tags;
            }

            // Evaluate returning true means the tag is ignored, so only tags it rejects are kept.
            return tags.Where(t => !_settings.IgnoredTestCaseTags.Evaluate(t));
        }

        private IEnumerable<string> HandleServerToLocalTagTransformation(IEnumerable<string> serverTags)
        {
            // The identity mapping skips per-tag work; otherwise tags that map to null are
            // dropped.
            if (_settings.TagTransformation is IdenticalTagTransformation)
            {
                return serverTags;
            }

            return serverTags.Select(t => _settings.TagTransformation.FromRemoteTagToLocalTag(t))
                .Where(t => t != null).ToArray();
        }
    }
}
