/*
 * Wraps a Gherkin dialect so callers can pick one preferred scenario or scenario outline keyword,
 * list all of them, and split a step line into its step keyword and the text after it. Every
 * answer comes from the dialect passed to the constructor.
 */
using System;
using System.Linq;
using Gherkin;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class KeywordParser : IKeywordParser
    {
        readonly GherkinDialect gherkinDialect;
        const string SCENARIO = "Scenario";
        const string SCENARIO_OUTLINE = "Scenario Outline";

        public KeywordParser(GherkinDialect gherkinDialect)
        {
            this.gherkinDialect = gherkinDialect;
        }

        public string GetPrimaryScenarioKeyword()
        {
            // The English keyword is preferred when the dialect lists it; otherwise the dialect's
            // first keyword is used, and First throws if the dialect lists none.
            if (gherkinDialect.ScenarioKeywords.Contains(SCENARIO))
                return SCENARIO;

            // Return the first scenario definition keyword in
            return gherkinDialect.ScenarioKeywords.First();
        }

        public string GetPrimaryScenarioOutlineKeyword()
        {
            // Same choice as for scenarios: the English outline keyword if present, else the first
            // listed one.
            if (gherkinDialect.ScenarioOutlineKeywords.Contains(SCENARIO_OUTLINE))
                return SCENARIO_OUTLINE;

            // Return the first scenario definition keyword in
            return gherkinDialect.ScenarioOutlineKeywords.First();
        }

        public string[] GetScenarioKeywords()
        {
            return gherkinDialect.ScenarioKeywords;
        }

        public string[] GetScenarioOutlineKeywords()
        {
            return gherkinDialect.ScenarioOutlineKeywords;
        }

        /// <summary>
        /// Leading whitespace is trimmed before matching and the first keyword in dialect order
        /// that prefixes the text wins. With a keyword "Given", "  Given a" returns "Given" with
        /// remaining " a". With no match it returns null and remainingText keeps the untrimmed
        /// input.
        /// </summary>
        public string? ParseStepKeyword(string text, out string remainingText)
        {
            remainingText = text;

            text = text.TrimStart();
            foreach (var keyword in gherkinDialect.StepKeywords)
            {
                if (text.StartsWith(keyword))
                {
                    remainingText = text.Substring(keyword.Length);
                    return keyword;
                }
            }

            return null;
        }
    }
}
