using System.Collections.Generic;
using System.Linq;
using BelroDor.Parsing;
using BelroDor.Projects;

namespace BelroDor.Expressions
{
    /// <summary>
    /// The expression input of an item that is not a local artifact yet (such as a feature or rule
    /// read as a requirement): its source, tags and name.
    /// </summary>
    public class GenericTestCaseExpressionInput : ILocalTestCaseExpressionInput
    {
        public GenericTestCaseExpressionInput(ISourceReference sourceReference, IEnumerable<ILocalArtifactTag> tags, string name)
        {
            SourceReference = sourceReference;
            Tags = tags.Select(t => t.Name).ToArray();
            Name = name;
        }

        public ISourceReference SourceReference { get; }
        public IEnumerable<string> Tags { get; }
        public string Name { get; }
    }
}
