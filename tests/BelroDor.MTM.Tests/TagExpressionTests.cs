/*
 * Evaluates comma-separated tag expressions against tag sets and checks the error for an unclosed
 * parenthesis.
 */
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Interfaces.TagExpressions;
using Xunit;

namespace BelroDor.MTM.Tests
{
    public class TagExpressionTests
    {
        [Theory]
        [InlineData("@a,@b", new[] { "@b" }, true)]
        [InlineData("@a and not (@b or @c)", new[] { "@a", "@c" }, false)]
        [InlineData("@a and not (@b or @c)", new[] { "@a" }, true)]
        [InlineData("a or b and c", new[] { "@a" }, true)]
        public void Comma_separated_tag_expressions_follow_operator_precedence(string expression, string[] tags, bool expected)
        {
            Assert.Equal(expected, CommaSeparatedTagExpressionParser.ParseExpression(expression).Evaluate(tags));
        }

        [Fact]
        public void Invalid_tag_expression_is_reported_with_the_input()
        {
            // The unclosed parenthesis throws BelroDorException, and its message quotes the whole
            // input.
            var ex = Assert.Throws<BelroDorException>(() => CommaSeparatedTagExpressionParser.ParseExpression("@a and (@b"));
            Assert.Contains("'@a and (@b'", ex.Message);
        }
    }
}
