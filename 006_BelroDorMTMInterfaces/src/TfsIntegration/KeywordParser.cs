/*
 * Exposes keyword lists from a Gherkin dialect and splits a leading step keyword off step text.
 */
namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    using Gherkin;

    public class KeywordParser : IKeywordParser
    {
        private readonly GherkinDialect gherkinDialect;

        public KeywordParser(GherkinDialect gherkinDialect)
        {
            this.gherkinDialect = gherkinDialect;
        }

        public string[] GetScenarioKeywords()
        {
            return this.gherkinDialect.ScenarioKeywords;
        }

        public string[] GetScenarioOutlineKeywords()
        {
            return this.gherkinDialect.ScenarioOutlineKeywords;
        }

        /// <summary>
        /// Tries the dialect's step keywords in order on the text with leading whitespace trimmed,
        /// and the first prefix wins; with keyword "Given ", "  Given x" yields "Given " and
        /// remainingText "x". With no match it returns null and remainingText is the untrimmed
        /// input.
        /// </summary>
        public string ParseStepKeyword(string text, out string remainingText)
        {
            remainingText = text;
            text = text.TrimStart();
            foreach (var stepKeyword in this.gherkinDialect.StepKeywords)
            {
                if (text.StartsWith(stepKeyword))
                {
                    remainingText = text.Substring(stepKeyword.Length);
                    return stepKeyword;
                }
            }

            return null;
        }
    }
}
