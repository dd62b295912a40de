/*
 * Answers keyword questions for one Gherkin dialect. It picks the primary scenario, outline and
 * examples keywords, lists the keywords a test case may start with, and splits a step line into an
 * optional background prefix, a step keyword and the remaining text. The data-driven flag switches
 * between outline and plain scenario keywords.
 */
using System;
using System.Linq;
using Gherkin;
using BelroDor.Parsing;

namespace BelroDor.Gherkin
{
    public class GherkinKeywordParser : IKeywordParser
    {
        /// <summary>
        /// A shared parser for the English dialect.
        /// </summary>
        public static readonly GherkinKeywordParser Default = new GherkinKeywordParser(new GherkinDialectProvider("en").DefaultDialect);

        private readonly GherkinDialect _gherkinDialect;
        public GherkinKeywordParser(GherkinDialect gherkinDialect)
        {
            _gherkinDialect = gherkinDialect;
        }

        public string GetPrimaryLocalTestCaseKeyword(bool isDataDriven)
        {
            return isDataDriven 
                    ? GetPrimaryScenarioOutlineKeyword()
                    : GetPrimaryScenarioKeyword();
        }

        public string[] GetLocalTestCaseKeywords(bool isDataDriven)
        {
            return isDataDriven 
                ? GetScenarioOutlineKeywords()
                : GetScenarioKeywords();
        }

        public string GetPrimaryLocalTestCaseParametersKeyword()
        {
            return GetPrimaryExamplesKeyword();
        }

        /// <summary>
        /// Prefers the literal "Scenario" when the dialect contains it, otherwise the dialect's
        /// first scenario keyword. The outline and examples methods below follow the same rule.
        /// </summary>
        public string GetPrimaryScenarioKeyword()
        {
            return _gherkinDialect.ScenarioKeywords.Contains("Scenario") ? 
                "Scenario" : 
                _gherkinDialect.ScenarioKeywords.First();
        }

        public string GetPrimaryScenarioOutlineKeyword()
        {
            return _gherkinDialect.ScenarioOutlineKeywords.Contains("Scenario Outline") ? 
                "Scenario Outline" : 
                _gherkinDialect.ScenarioOutlineKeywords.First();
        }

        public string GetPrimaryExamplesKeyword()
        {
            return _gherkinDialect.ExamplesKeywords.Contains("Examples") ? 
                "Examples" : 
                _gherkinDialect.ExamplesKeywords.First();
        }

        /// <summary>
        /// Both kinds are always accepted. This method lists plain scenario keywords first, while
        /// GetScenarioOutlineKeywords puts outline keywords first.
        /// </summary>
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
        /// Example: "Background: Given x" gives stepPrefix "Background: ", and the remaining text
        /// starts after the matched step keyword. The first step keyword in the dialect's order
        /// that matches wins. On failure, keyword is null and remainingText is either the text
        /// after the prefix or the original untrimmed text.
        /// </summary>
        public bool TryParseStepKeyword(string text, out string keyword, out string remainingText, out string stepPrefix)
        {
            stepPrefix = null;
            remainingText = text;

            var scanningText = text.TrimStart();

            //for background sections, we need to match step prefix first
            foreach (string bkKeyword in _gherkinDialect.BackgroundKeywords)
            {
                // Requires a colon and one space after the background keyword. The loop does not
                // stop at a match, so later background keywords are tested against the already
                // stripped text.
                string prefixTest = bkKeyword + ": ";
                if (scanningText.StartsWith(prefixTest))
                {
                    stepPrefix = prefixTest;
                    scanningText = scanningText.Substring(prefixTest.Length).TrimStart();
                    remainingText = scanningText;
                }
            }

            //search for step keyword
            foreach (string sKeyword in _gherkinDialect.StepKeywords)
            {
                if (scanningText.StartsWith(sKeyword))
                {
                    remainingText = scanningText.Substring(sKeyword.Length);
                    keyword = sKeyword;
                    return true;
                }
            }

            keyword = null;
            return false;
        }
    }
}
