/*
 * Extension helpers over the Gherkin AST for checking tags, listing scenarios together with their
 * enclosing Rule, finding Background blocks and reading a document's source path.
 */
using Gherkin.Ast;
using System;
using System.Collections.Generic;
using System.Linq;
using Background = Gherkin.Ast.Background;
using Feature = Gherkin.Ast.Feature;

namespace BelroDor.Gherkin
{
    public static class GherkinExtensions
    {
        /// <summary>
        /// True only when the tag collection is non-null and non-empty.
        /// </summary>
        public static bool HasTags(this IHasTags hasTags)
        {
            return hasTags.Tags?.Any() == true;
        }

        /// <summary>
        /// Yields the scenario's tags when it implements IHasTags, otherwise an empty sequence.
        /// </summary>
        public static IEnumerable<Tag> Tags(this Scenario scenario)
        {
            return scenario is IHasTags hasTags ? hasTags.Tags : Array.Empty<Tag>();
        }

        public static IEnumerable<Scenario> GetScenarios(this Feature feature)
        {
            return feature.GetScenariosWithRules().Select(sr => sr.Scenario);
        }

        /// <summary>
        /// Follows document order. Top-level scenarios are paired with a null rule, and each Rule's
        /// scenarios with that rule. Backgrounds and other children are skipped. A null feature
        /// yields nothing.
        /// </summary>
        public static IEnumerable<(Scenario Scenario, Rule Rule)> GetScenariosWithRules(this Feature feature)
        {
            if (feature == null)
                yield break;

            foreach (IHasLocation child in feature.Children)
            {
                if (child is Scenario scenario)
                    yield return (scenario, null);
                if (child is Rule rule)
                {
                    foreach (Scenario ruleScenario in rule.Children.OfType<Scenario>())
                    {
                        yield return (ruleScenario, rule);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first Background child, or null when there is none.
        /// </summary>
        public static Background GetBackground(this Feature feature)
        {
            return feature.Children.OfType<Background>().FirstOrDefault();
        }

        public static Background GetBackground(this Rule rule)
        {
            return rule.Children.OfType<Background>().FirstOrDefault();
        }

        /// <summary>
        /// Only documents created as GherkinDocumentWithSourcePath know their path; any other
        /// document throws NotSupportedException.
        /// </summary>
        public static string GetSourceFilePath(this GherkinDocument gherkinDocument)
        {
            if (gherkinDocument is GherkinDocumentWithSourcePath gherkinDocumentWithSourcePath)
            {
                return gherkinDocumentWithSourcePath.SourceFilePath;
            }

            throw new NotSupportedException("SourceFilePath not supported");
        }
    }
}
