/*
 * Answers keyword questions for one Gherkin dialect: which scenario, outline and examples keywords
 * to write, which ones to accept, and how to split a step line into keyword and text. Each primary
 * keyword is the English word when the dialect contains it, and the dialect's first entry
 * otherwise. Default is built from the dialect provider's "en" default dialect.
 */
using Gherkin;
using BelroDor.AzureDevOps.TfsIntegration;
using System.Linq;

namespace BelroDor.AzureDevOps.Gherkin
{
    public class GherkinKeywordParser : IKeywordParser
    {
        public static readonly GherkinKeywordParser Default = new(new GherkinDialectProvider("en").DefaultDialect);
        private readonly GherkinDialect _gherkinDialect;

        public GherkinKeywordParser(GherkinDialect gherkinDialect)
        {
            _gherkinDialect = gherkinDialect;
        }

        /// <summary>
        /// Data-driven test cases get the Scenario Outline keyword and all others the Scenario
        /// keyword.
        /// </summary>
        public string GetPrimaryLocalTestCaseKeyword(bool isDataDriven)
        {
            return isDataDriven ? GetPrimaryScenarioOutlineKeyword() : GetPrimaryScenarioKeyword();
        }

        /// <summary>
        /// Both lists hold the scenario and outline keywords. isDataDriven only changes which group
        /// comes first.
        /// </summary>
        public string[] GetLocalTestCaseKeywords(bool isDataDriven)
        {
            return isDataDriven ? GetScenarioOutlineKeywords() : GetScenarioKeywords();
        }

        public string GetPrimaryLocalTestCaseParametersKeyword()
        {
            return GetPrimaryExamplesKeyword();
        }

        public string GetPrimaryScenarioKeyword()
        {
            if (_gherkinDialect.ScenarioKeywords.Contains("Scenario"))
                return "Scenario";
            return _gherkinDialect.ScenarioKeywords.First();
        }

        public string GetPrimaryScenarioOutlineKeyword()
        {
            if (_gherkinDialect.ScenarioOutlineKeywords.Contains("Scenario Outline"))
                return "Scenario Outline";
            return _gherkinDialect.ScenarioOutlineKeywords.First();
        }

        public string GetPrimaryExamplesKeyword()
        {
            if (_gherkinDialect.ExamplesKeywords.Contains("Examples"))
                return "Examples";
            return _gherkinDialect.ExamplesKeywords.First();
        }

        public string[] GetScenarioKeywords()
        {
            return _gherkinDialect.ScenarioKeywords.Concat(_gherkinDialect.ScenarioOutlineKeywords).ToArray();
        }

        public string[] GetScenarioOutlineKeywords()
        {
            return _gherkinDialect.ScenarioOutlineKeywords.Concat(_gherkinDialect.ScenarioKeywords).ToArray();
        }

        public string[] GetBackgroundKeywords()
        {
            return _gherkinDialect.BackgroundKeywords;
        }

        /// <summary>
        /// Trims leading whitespace and moves a "Background: " style prefix into stepPrefix. It
        /// then returns the first dialect step keyword the text starts with and sets remainingText
        /// to what follows it. It returns null when nothing matches, and remainingText then stays
        /// the untrimmed input unless a background prefix was removed.
        /// </summary>
        public string? ParseStepKeyword(string text, out string? remainingText, out string? stepPrefix)
        {
            stepPrefix = null;
            remainingText = text;
            var textNoLeadingWhitespace = text.TrimStart();

            foreach (var backgroundKeyword in _gherkinDialect.BackgroundKeywords)
            {
                string backgroundKeywordSuffix = backgroundKeyword + ": ";
                if (textNoLeadingWhitespace.StartsWith(backgroundKeywordSuffix))
                {
                    stepPrefix = backgroundKeywordSuffix;
                    textNoLeadingWhitespace = textNoLeadingWhitespace.Substring(backgroundKeywordSuffix.Length);
                    remainingText = textNoLeadingWhitespace;
                }
            }

            foreach (var stepKeyword in _gherkinDialect.StepKeywords)
            {
                // Keywords are tried in the dialect's order and the first prefix match wins. For
                // example, "Given a user" with keyword "Given " leaves "a user".
                if (textNoLeadingWhitespace.StartsWith(stepKeyword))
                {
                    remainingText = textNoLeadingWhitespace.Substring(stepKeyword.Length);
                    return stepKeyword;
                }
            }

            return null;
        }
    }
}
