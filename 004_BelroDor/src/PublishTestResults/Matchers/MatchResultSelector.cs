/*
 * Pairs a predicate over test results with a readable text of the rule it applies. ToString
 * returns that text, so diagnostics show the criteria a result had to meet.
 */
using System;

namespace BelroDor.PublishTestResults.Matchers
{
    using System;

    public class MatchResultSelector
    {
        public string DiagMessage { get; }
        public Func<LocalTestResult, bool> Func { get; }

        public MatchResultSelector(string diagMessage, Func<LocalTestResult, bool> func)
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
