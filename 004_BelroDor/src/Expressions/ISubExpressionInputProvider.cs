/*
 * Providers that split one input into sub-inputs, either from a source document or with no
 * argument.
 */
using System.Collections.Generic;
using BelroDor.Parsing;

namespace BelroDor.Expressions;

public interface ISubLocalTestCaseExpressionInputProvider
{
    IEnumerable<ILocalTestCaseExpressionInput> GetSubInputs(ISourceDocument sourceDocument);
}

public interface ISubExpressionInputProvider<out TInput>
{
    IEnumerable<TInput> GetSubInputs();
}
