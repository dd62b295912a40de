/*
 * Parses one tag expression and checks operator precedence, trailing wildcards and tags given
 * without the at sign. It also checks that a syntax error's message quotes the whole input.
 */
using BelroDor.AzureDevOps.Expressions;
using BelroDor.AzureDevOps.Utils;
using Xunit;

namespace BelroDor.AzureDevOps.Tests
{
    public class TagExpressionTests
    {
        [Fact]
        public void Tag_expressions_follow_precedence_and_tail_wildcards_and_bad_syntax_names_the_input()
        {
            var expression = BelroDorTagExpressionParser.ParseExpression("@smoke and not (@wip or @manual*)");

            Assert.True(expression.Evaluate(new[] { "smoke" }));
            // "manual-login" matches "@manual*", so the "not" part fails and so does the whole
            // expression, even with smoke present.
            Assert.False(expression.Evaluate(new[] { "smoke", "manual-login" }));
            Assert.False(expression.Evaluate(new[] { "wip" }));
            var ex = Assert.Throws<BelroDorException>(() => BelroDorTagExpressionParser.ParseExpression("@a and (@b"));
            Assert.Contains("'@a and (@b'", ex.Message);
        }
    }
}
