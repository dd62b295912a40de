/*
 * Contract for a boolean tag expression evaluated against a set of tag names.
 */
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin.TagExpressions
{
    public interface ITagExpression
    {
        bool Evaluate(IEnumerable<string> variables);
    }
}
