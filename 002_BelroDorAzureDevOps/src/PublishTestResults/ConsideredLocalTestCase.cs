/*
 * Holds a local test case together with its container and a text of the matching rules that
 * applied to it. All three values are set once in the constructor and are never checked for null.
 */
using BelroDor.AzureDevOps.Parsing;

namespace BelroDor.AzureDevOps.PublishTestResults
{
    public class ConsideredLocalTestCase
    {
        public ILocalTestCase LocalTestCase { get; }
        public ILocalTestCaseContainer LocalTestCaseContainer { get; }
        public string MatchingRules { get; }

        public ConsideredLocalTestCase(ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, string matchingRules)
        {
            LocalTestCase = localTestCase;
            LocalTestCaseContainer = localTestCaseContainer;
            MatchingRules = matchingRules;
        }
    }
}
