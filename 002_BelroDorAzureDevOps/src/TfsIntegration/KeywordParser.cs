/*
 * Answers keyword questions from one Gherkin dialect: which scenario and scenario-outline keywords
 * come first, the full keyword lists, and where a step's leading keyword ends. Default wraps the
 * English dialect.
 */
using System.Linq;
using Gherkin;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class KeywordParser : IKeywordParser
    {
        private readonly GherkinDialect gherkinDialect;

        public KeywordParser(GherkinDialect gherkinDialect)
        {
            this.gherkinDialect = gherkinDialect;
        }

        public static readonly KeywordParser Default = new KeywordParser(new GherkinDialectProvider("en").DefaultDialect);

        public string GetPrimaryScenarioKeyword()
        {
            // The English word wins when the dialect has it. Otherwise the dialect's first listed
            // keyword is used, and First throws if the list is empty.
            if (gherkinDialect.ScenarioKeywords.Contains("Scenario"))
            {
                return "Scenario";
            }

            return gherkinDialect.ScenarioKeywords.First();
        }

        public string GetPrimaryScenarioOutlineKeyword()
        {
            if (gherkinDialect.ScenarioOutlineKeywords.Contains("Scenario Outline"))
            {
                return "Scenario Outline";
            }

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

        public string ParseStepKeyword(string text, out string remainingText)
        {
            // remainingText starts as the untrimmed input, so on no match the caller gets null and
            // the text unchanged.
            remainingText = text;
            text = text.TrimStart();
            // Matching is case-sensitive, and the first keyword in dialect order that prefixes the
            // trimmed text wins. For example, if "Given " is a keyword, "  Given a user" returns
            // it with remainder "a user".
            foreach (string keyword in gherkinDialect.StepKeywords)
                if (text.StartsWith(keyword))
                {
                    remainingText = text.Substring(keyword.Length);
                    return keyword;
                }

            return null;
        }
    }
}
