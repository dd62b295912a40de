/*
 * Turns a named item and its tags into local requirements: each synchronization mapping for the
 * given source whose condition holds gets an artifact link resolved from the tags, and a derived
 * class builds the requirement.
 */
using BelroDor.Analyzing;
using BelroDor.Expressions;
using BelroDor.Synchronization;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Parsing
{
    public abstract class LocalRequirementParserBase
    {
        protected readonly ITagServices _tagServices;

        protected LocalRequirementParserBase(ITagServices tagServices)
        {
            _tagServices = tagServices;
        }

        /// <summary>
        /// Runs lazily, so nothing, not even the settings lookup, happens until the result is
        /// enumerated; several passing mappings yield several requirements.
        /// </summary>
        public IEnumerable<ILocalRequirement> GetLocalRequirements(string source, string name, ILocalTestCaseTag[] tags, Projects.ISourceFile sourceFile, ISynchronizationContext context)
        {
            var mappings = context.Settings
                .RequirementSynchronizations
                .Where(r => r.Source == source);

            foreach (var mapping in mappings)
            {
                var input = new GenericTestCaseExpressionInput(sourceFile, tags, name);
                if (mapping.Condition.Evaluate(input))
                {
                    ArtifactLink artifactLink = _tagServices.GetRequirementLinkFromTags(tags, mapping);

                    ILocalRequirement result = CreateLocalRequirement(name, tags, artifactLink, mapping);

                    // A derived class may return null to decline a mapping; that result is
                    // skipped.
                    if (result != null)
                        yield return result;
                }
            }
        }

        protected abstract ILocalRequirement CreateLocalRequirement(string name, ILocalTestCaseTag[] tags, ArtifactLink artifactLink, RequirementSynchronizationSpecification requirementSynchronization);
    }
}
