/*
 * Turns a remote test case into TestCaseSourceData. Parameter values, tags, links and attachments
 * are gathered first, and then the title and each step are parsed through the shared
 * TestCaseParser. Tags go through two stages in order: ignored tags are dropped by the sync
 * settings, then the remaining server tags are mapped to local tags. Steps come from the test
 * case's own step list when it has one, and otherwise from its action list. Ignored steps are
 * filtered out before parsing.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Integration.TestCaseManagement;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class RemoteTestCaseParser
    {
        private readonly SyncSettings _syncSettings;
        private readonly TestCaseParser _testCaseParser;

        public RemoteTestCaseParser(SyncSettings syncSettings, TestCaseParser testCaseParser)
        {
            _syncSettings = syncSettings;
            _testCaseParser = testCaseParser;
        }

        public TestCaseSourceData ParseSourceData(TestCase testCase, IKeywordParser keywordParser)
        {
            var paramValues = GetTestCaseParameterValues(testCase);
            var serverTags = FilterIgnoredTestCaseTags(TestCaseSynchronizer.GetTags(testCase));
            var localTags = HandleServerToLocalTagTransformation(serverTags);
            var sourceData = new TestCaseSourceData
                {
                    Tags = localTags.ToArray(),
                    ParamValues = paramValues,
                    Links = TestCaseSynchronizer.GetLinks(testCase),
                    AttachedFiles = TestCaseSynchronizer.GetAttachedFiles(testCase)
                };

            string titlePrefix;
            // The title parser is told whether any parameter values exist, and it hands back any
            // prefix it split off the title through the out argument.
            sourceData.Title = _testCaseParser.ParseTitle(testCase.Title, sourceData.ParamValues.Any(), keywordParser, out titlePrefix);
            sourceData.TitlePrefix = titlePrefix;

            var testSteps = GetTestSteps(testCase, out var allStepsCount);
            // The count covers every action, so a difference means some actions were not ITestStep
            // and were skipped. The step list is then incomplete and the data is marked invalid.
            if (testSteps.Length != allStepsCount)
                sourceData.IsInvalid = true;

            // One step can parse into several entries or into null, and nulls are discarded.
            sourceData.TestSteps.AddRange(FilterIgnoredSteps(testSteps).SelectMany(ts => _testCaseParser.ParseStep(ts, keywordParser)).Where(s => s != null));

            return sourceData;
        }

        private TestCaseParameters[] GetTestCaseParameterValues(TestCase testCase)
        {
            // Parameters already set on the test case take priority, and only when they are null
            // are they read through AdoTestCaseSynchronizer.
            return testCase.TestCaseParameters ?? AdoTestCaseSynchronizer.GetParameterValues(testCase);
        }

        private TestStepData[] GetTestSteps(TestCase testCase, out int allStepsCount)
        {
            var testSteps = testCase.TestSteps;
            if (testSteps == null)
            {
                return GetTestStepsFromActions(testCase, out allStepsCount);
            }

            allStepsCount = testSteps.Length;
            return testSteps.ToArray();
        }

        private TestStepData[] GetTestStepsFromActions(TestCase testCase, out int allStepsCount)
        {
            // Counts all actions, not just steps, so the caller can compare it with the number of
            // steps extracted.
            allStepsCount = testCase.TestBase.Actions.Count;
            return ParseStepsFromActions(testCase.TestBase.Actions);
        }

        internal static TestStepData[] ParseStepsFromActions(IEnumerable<ITestAction> testCaseActions)
        {
            return testCaseActions.OfType<ITestStep>().Select(ts => new TestStepData
            {
                StepId = ts.Id,
                HtmlTitle = ts.Title.ToHtmlString(),
                HtmlExpectedResult = ts.ExpectedResult.ToHtmlString()
            }).ToArray();
        }

        private IEnumerable<TestStepData> FilterIgnoredSteps(IEnumerable<TestStepData> testSteps)
        {
            return TestCaseSynchronizer.FilterIgnoredSteps(_syncSettings, testSteps, out var _);
        }

        private IEnumerable<string> FilterIgnoredTestCaseTags(string[] tags)
        {
            if (_syncSettings.IgnoredTestCaseTags == null)
                return tags;
            // Each tag is tested alone as a one-element set, so a tag is dropped when the ignore
            // expression matches that tag by itself.
            return tags.Where(t => !_syncSettings.IgnoredTestCaseTags.Evaluate(new[] { t }));
        }
    
        private IEnumerable<string> HandleServerToLocalTagTransformation(IEnumerable<string> serverTags)
        {
            // The identical transformation skips mapping entirely. Any other transformation drops
            // tags that map to null.
            if (_syncSettings.TagTransformation is IdenticalTagTransformation)
                return serverTags;
        
            return serverTags
                .Select(t => _syncSettings.TagTransformation.FromTfsTagToGherkinTag(t))
                .Where(t => t != null)
                .ToArray();
        }
    }
}
