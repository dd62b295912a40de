/*
 * Pairs a test-definition predicate with a readable description of its criteria. ToString returns
 * that description, so the base matcher can write the criteria to the trace when nothing matches.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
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
