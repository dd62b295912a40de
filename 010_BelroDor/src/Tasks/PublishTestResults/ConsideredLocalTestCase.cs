/*
 * Holds an immutable pairing of a local test case, the source document given with it, and a text
 * of the matching rules applied to it.
 */
using BelroDor.Parsing;

namespace BelroDor.Tasks.PublishTestResults
{
    public class ConsideredLocalTestCase
    {
        public ConsideredLocalTestCase(ILocalTestCase localTestCase, ISourceDocument sourceDocument, string matchingRules)
        {
            LocalTestCase = localTestCase;
            SourceDocument = sourceDocument;
            MatchingRules = matchingRules;
        }

        public ILocalTestCase LocalTestCase { get; }
        public ISourceDocument SourceDocument { get; }
        public string MatchingRules { get; }
    }
}
