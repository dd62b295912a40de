/*
 * Matches test runner results to local test cases. For a test case in its source document it
 * returns a selector over results. For one result it extracts invocation arguments as string-keyed
 * string values.
 */
using BelroDor.Parsing;
using BelroDor.Plugins;
using System.Collections.Generic;

namespace BelroDor.PublishTestResults.Matchers;

public interface ITestRunnerResultMatcher : IService<TestRunnerResultMatcherArgs>
{
    MatchResultSelector GetLocalTestCaseResultSelector(ILocalTestCase localTestCase, ISourceDocument sourceDocument,
        TestRunnerResultMatcherArgs args);

    IDictionary<string, string> GetInvocationArguments(LocalTestResult testResult, ILocalTestCase localTestCase,
        ISourceDocument sourceDocument, TestRunnerResultMatcherArgs args);
}
