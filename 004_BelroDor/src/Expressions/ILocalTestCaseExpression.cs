/*
 * Logical expression evaluated against a local test case input, meaning its source reference, tags
 * and name, which can also give its display text.
 */
using BelroDor.Projects;
using System.Collections.Generic;

namespace BelroDor.Expressions;

public interface ILocalTestCaseExpression : ILogicalExpression<ILocalTestCaseExpressionInput>, ILogicalExpressionNode
{
    string GetDisplayText();
}

public interface ILocalTestCaseExpressionInput
{
    ISourceReference SourceReference { get; }
    IEnumerable<string> Tags { get; }
    string Name { get; }
}
