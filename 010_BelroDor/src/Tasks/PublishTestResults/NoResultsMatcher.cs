/*
 * A matcher that never matches anything. CanProcess returns false, its selector rejects every
 * result, and it supplies no invocation arguments.
 */
using BelroDor.PublishTestResults;
using BelroDor.PublishTestResults.Matchers;
using JetBrains.Annotations;
using System.Collections.Generic;
using BelroDor.Parsing;

namespace BelroDor.Tasks.PublishTestResults
{
    internal class NoResultsMatcher : ITestRunnerResultMatcher
    {
        public string ServiceDescription => "No results";

        public bool CanProcess(TestRunnerResultMatcherArgs args)
        {
            return false;
        }

        [CanBeNull]
        public MatchResultSelector GetLocalTestCaseResultSelector(ILocalTestCase localTestCase, ISourceDocument sourceDocument, TestRunnerResultMatcherArgs args)
        {
            // The predicate ignores its input and returns false, so no test result is ever
            // selected.
            return new MatchResultSelector("No results", _ => false);
        }

        [CanBeNull]
        public IDictionary<string, string> GetInvocationArguments(LocalTestResult testResult, ILocalTestCase localTestCase, ISourceDocument sourceDocument, TestRunnerResultMatcherArgs args)
        {
            return null;
        }
    }
}
