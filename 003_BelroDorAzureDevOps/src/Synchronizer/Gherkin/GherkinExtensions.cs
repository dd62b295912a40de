/*
 * Helpers over the Gherkin AST: tag checks that tolerate null, scenario enumeration that descends
 * into Rule blocks, Background lookup, and access to the source path carried by
 * GherkinDocumentWithSourcePath.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Gherkin.Ast;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin
{
    public static class GherkinExtensions
    {
        /// <summary>
        /// A null Tags collection counts the same as an empty one.
        /// </summary>
        public static bool HasTags(this IHasTags hasTags)
        {
            var result = hasTags.Tags;
            return result != null && result.Any();
        }

        public static IEnumerable<Tag> Tags(this Scenario scenario)
        {
            IHasTags hasTags = scenario;
            // Returns an empty array when called on a null scenario.
            return hasTags != null ? hasTags.Tags : new Tag[0];
        }

        /// <summary>
        /// scenarios include only the scenarios specified in the feature file (not applying example lines to the scenario)
        /// </summary>
        public static IEnumerable<Scenario> GetScenarios(this Feature? specFlowFeature)
        {
            // A null feature yields an empty sequence. The method is lazy, and scenarios come in
            // document order, with those inside a Rule listed at the Rule's place.
            if (specFlowFeature == null)
                yield break;

            foreach (var child in specFlowFeature.Children)
            {
                if (child is Scenario scenario)
                    yield return scenario;
                if (child is Rule rule)
                {
                    foreach (var ruleScenario in rule.Children.OfType<Scenario>())
                        yield return ruleScenario;
                }
            }
        }

        public static Background GetBackground(this Feature specFlowFeature)
        {
            // Only direct children of the feature are searched; the result is null when there is
            // no Background.
            return specFlowFeature.Children.OfType<Background>().FirstOrDefault();
        }

        public static string GetSourceFilePath(this GherkinDocument gherkinDocument)
        {
            if (gherkinDocument is GherkinDocumentWithSourcePath gherkinDocumentWithSourcePath)
                return gherkinDocumentWithSourcePath.SourceFilePath;
            throw new NotSupportedException("SourceFilePath not supported");
        }
    }
}
