/*
 * Declares a plugin service, configured by TestRunnerResultMatcherArgs through IService, that
 * returns a result selector for a local test case in its container.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Plugins;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers;

public interface ITestRunnerResultMatcher : IService<TestRunnerResultMatcherArgs>
{
    MatchResultSelector GetLocalTestCaseResultSelector(ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, TestRunnerResultMatcherArgs args);

    /// <summary>
    /// Returns a data row of string keys to string values for one run result and definition.
    /// </summary>
    IDictionary<string, string> GetDataRow(TestRunTestResult testResult, TestRunTestDefinition testDefinition, ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, TestRunnerResultMatcherArgs args);
}
