/*
 * Pairs a predicate over test definitions with a human-readable description. ToString returns the
 * description, for use in diagnostics.
 */
using System;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class MatchResultSelector
    {
        public string DiagMessage { get; }
        public Func<TestRunTestDefinition, bool> Func { get; }

        public MatchResultSelector(string diagMessage, Func<TestRunTestDefinition, bool> func)
        {
            DiagMessage = diagMessage;
            Func = func;
        }

        public override string ToString()
        {
            return DiagMessage;
        }
    }
}
