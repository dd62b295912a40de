/*
 * Pairs a test-definition predicate with text describing it. ToString returns that text, so a
 * failed lookup can be logged by printing the selector itself.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class MatchResultSelector
    {
        public string DebugMessage { get; }
        public Func<TestRunUnitTestDefinition, bool> Func { get; }

        public MatchResultSelector(string debugMessage, Func<TestRunUnitTestDefinition, bool> func)
        {
            DebugMessage = debugMessage;
            Func = func;
        }

        public override string ToString()
        {
            return DebugMessage;
        }
    }
}
