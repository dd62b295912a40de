/*
 * Base for parsers that turn one source item into local requirements. The project's requirement
 * sync settings for that source are filtered by each one's condition. Tag services then find the
 * link, and the subclass creates the requirement. A protected helper lets subclasses split
 * acceptance criteria out of a description. It finds a separator line, cuts everything after it,
 * removes the common indentation and wraps the rest as Markdown criteria.
 */
using System;
using BelroDor.Synchronization;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Analyzing;
using BelroDor.Expressions;
using BelroDor.Projects;

namespace BelroDor.Parsing
{
    public abstract class LocalRequirementParserBase<TSource>
    {
        protected readonly ITagServices _tagServices;

        protected LocalRequirementParserBase(ITagServices tagServices)
        {
            _tagServices = tagServices;
        }

        /// <summary>
        /// Results are yielded lazily, at most one per matching sync specification. A single item
        /// can yield several requirements or none, and null results from the subclass are skipped.
        /// </summary>
        public IEnumerable<ILocalRequirement> GetLocalRequirements(string source, string name, ILocalArtifactTag[] tags, ISourceReference sourceReference, TSource sourceObject, ICommandContext context)
        {
            var requirementSyncs = context.Settings.RequirementSynchronizations.Where(r => r.Source == source);
            foreach (var requirementSync in requirementSyncs)
            {
                var input = new GenericTestCaseExpressionInput(sourceReference, tags, name);
                if (requirementSync.Condition.Evaluate(input))
                {
                    var resourceLink = _tagServices.GetRequirementLinkFromTags(tags, requirementSync);
                    var localRequirement = CreateLocalRequirement(name, tags, resourceLink, sourceObject, requirementSync);
                    if (localRequirement != null)
                    {
                        yield return localRequirement;
                    }
                }
            }
        }

        protected abstract ILocalRequirement CreateLocalRequirement(string name, ILocalArtifactTag[] tags, ResourceLink resourceLink, TSource sourceObject, RequirementSynchronizationSpecification requirementSynchronization);

        /// <summary>
        /// Without text or a separator, the description comes back unchanged and the criteria stay
        /// null.
        /// </summary>
        protected string GetAcceptanceCriteriaFromDescription(string description, RequirementSynchronizationSpecification requirementSynchronization, out AcceptanceCriteria acceptanceCriteria)
        {
            acceptanceCriteria = null;
            if (!String.IsNullOrWhiteSpace(description) && !String.IsNullOrEmpty(requirementSynchronization.AcceptanceCriteriaSeparator))
            {
                // The separator is escaped and must start the text or a line, after optional
                // whitespace. Singleline lets the capture run to the end of the text. The match
                // therefore always ends the description, and only the first separator splits.
                var match = System.Text.RegularExpressions.Regex.Match(description, @"(^|\r?\n)\s*" + System.Text.RegularExpressions.Regex.Escape(requirementSynchronization.AcceptanceCriteriaSeparator) + @"(?<acList>.*)", System.Text.RegularExpressions.RegexOptions.Singleline);
                if (match.Success)
                {
                    // Because the match runs to the end, cutting its length keeps what precedes
                    // it. For example, "Log in.\nAC:\n  - ok" with separator "AC:" keeps "Log in."
                    // and captures "\n  - ok". That capture becomes "- ok".
                    description = description.Substring(0, description.Length - match.Length).TrimEnd();
                    var acText = RemoveIndentation(match.Groups["acList"].Value).Trim('\n', '\r');
                    acceptanceCriteria = new MarkdownAcceptanceCriteria(acText);
                }
            }

            return description;
        }

        /// <summary>
        /// Any whitespace counts toward indentation, so a tab weighs the same as a space. Lines
        /// shorter than the minimum can only be blank, and they become empty. Line breaks come back
        /// as Environment.NewLine.
        /// </summary>
        private static string RemoveIndentation(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            var lines = input.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            var nonEmptyLines = lines.Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
            // In case all lines are whitespace, return the original
            if (!nonEmptyLines.Any())
            {
                return input;
            }

            // Find the minimum indentation level (ignoring empty lines)
            int minIndentLength = nonEmptyLines
                .Select(line => line.TakeWhile(char.IsWhiteSpace).Count())
                .Min();

            // Remove that indentation from each line
            var unindentedLines = lines.Select(line =>
                line.Length >= minIndentLength ? line.Substring(minIndentLength) : string.Empty);

            return string.Join(Environment.NewLine, unindentedLines);
        }
    }
}
