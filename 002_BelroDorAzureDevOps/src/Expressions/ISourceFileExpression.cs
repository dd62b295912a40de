using BelroDor.AzureDevOps.Projects;

namespace BelroDor.AzureDevOps.Expressions;

/// <summary>
/// A parsed source file expression (path patterns combined with and, or, not), evaluated against a source file.
/// </summary>
public interface ISourceFileExpression : ILogicalExpression<ISourceFile>
{
}
