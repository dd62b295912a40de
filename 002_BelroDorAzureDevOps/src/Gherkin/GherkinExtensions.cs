/*
 * Helpers over the Gherkin AST for reading tags, walking scenarios together with their enclosing
 * rule, finding Background blocks and recovering a document's source path. Scenario sequences are
 * produced lazily from the feature's children in document order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gherkin.Ast;

namespace BelroDor.AzureDevOps.Gherkin
{
    public static class GherkinExtensions
    {
        /// <summary>
        /// True only when Tags is non-null and holds at least one tag.
        /// </summary>
        public static bool HasTags(this IHasTags hasTags)
        {
            return hasTags.Tags?.Any() == true;
        }

        /// <summary>
        /// A helper method that returns the tags of the scenario or an empty list if the scenario is null
        /// </summary>
        public static IEnumerable<Tag> Tags(this Scenario scenario)
        {
            IHasTags hasTags = scenario;
            return hasTags != null ? hasTags.Tags : Array.Empty<Tag>();
        }

        public static IEnumerable<Scenario> GetScenarios(this Feature specFlowFeature)
        {
            return GetScenariosWithRules(specFlowFeature).Select(sr => sr.Scenario);
        }

        public static IEnumerable<(Scenario Scenario, Rule? Rule)> GetScenariosWithRules(this Feature specFlowFeature)
        {
            // A null feature yields an empty sequence rather than throwing.
            if (specFlowFeature == null) yield break;
            foreach (var child in specFlowFeature.Children)
            {
                if (child is Scenario scenario)
                    yield return (scenario, null);
                // Only scenarios placed directly under the rule are yielded, each paired with that
                // rule. Top-level scenarios are paired with null.
                if (child is Rule rule)
                {
                        foreach(var scenarioInRule in  rule.Children.OfType<Scenario>())
                            yield return (scenarioInRule, rule);
                }
            }
        }

        public static Background? GetBackground(this Feature specFlowFeature)
        {
            // Returns the first Background among the feature's direct children, or null.
            // Backgrounds inside rules are reached through the Rule overload.
            return specFlowFeature.Children.OfType<Background>().FirstOrDefault();
        }

        public static Background? GetBackground(this Rule rule)
        {
            return rule.Children.OfType<Background>().FirstOrDefault();
        }

        public static string GetSourceFilePath(this GherkinDocument gherkinDocument)
        {
            if (gherkinDocument is GherkinDocumentWithSourcePath gherkinDocumentWithSourcePath)
                return gherkinDocumentWithSourcePath.SourceFilePath;

            // A document built without a source path cannot be mapped back to a file.
            throw new NotSupportedException("SourceFilePath not supported");
        }
    }
}
