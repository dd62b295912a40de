using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Expressions;

/// <summary>
/// A parsed tag expression, evaluated against the tag names of a scenario.
/// </summary>
public interface ITagExpression : ILogicalExpression<IEnumerable<string>>
{
}
