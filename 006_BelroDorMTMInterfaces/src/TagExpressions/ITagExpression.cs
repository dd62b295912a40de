using System.Collections.Generic;

namespace BelroDor.MTM.Interfaces.TagExpressions
{
    /// <summary>
    /// A tag expression for filtering a scenario
    /// </summary>
    public interface ITagExpression
    {
        /// <summary>
        /// Evaluate the tag expression
        /// </summary>
        /// <param name="variables">The tags to apply to the scenario</param>
        /// <returns>True if the tags are valid given this tag expression</returns>
        bool Evaluate(IEnumerable<string> variables);
    }
}
